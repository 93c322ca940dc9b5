namespace UIFunctionality
{
    /// <summary>
    /// One row of tbl_projectdetails. IsWindows selects reading the executed notebooks from the
    /// local disk instead of over SSH.
    /// </summary>
    public class ProjectInfo
    {
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectPath { get; set; }
        public string BralarixServiceUrl { get; set; }
        public string GitRepoURL { get; set; }
        public string GitUsername { get; set; }
        public string GitPassword { get; set; }
        public string GitEmail { get; set; }
        public bool IsWindows { get; set; }
        public SSHClientInfo SSHClientInfo { get; set; }
    }
}
