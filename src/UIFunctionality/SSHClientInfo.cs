namespace UIFunctionality
{
    /// <summary>
    /// The SSH address and password login of a project's host.
    /// </summary>
    public class SSHClientInfo
    {
        public string IPAddress { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string HostName { get; set; }
    }
}
