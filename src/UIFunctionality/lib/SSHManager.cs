using Renci.SshNet;
using System;
using System.Text;

namespace UIFunctionality.lib
{
    /// <summary>
    /// Looks at files on a project's host over SFTP, with a password login on port 22.
    /// </summary>
    public class SSHManager
    {
        private const int SshPort = 22;

        /// <summary>
        /// True when the path names a file or a directory on the host.
        /// </summary>
        public bool DirectoryOrFileExists(string ipAddress, string userName, string password, string path)
        {
            using (SftpClient client = new SftpClient(ipAddress, SshPort, userName, password))
            {
                client.Connect();
                return client.Exists(path);
            }
        }

        /// <summary>
        /// Returns the whole file as UTF-8 text, or as Base64 when asBase64 is set.
        /// </summary>
        public static string ReadFileContent(string ipAddress, string userName, string password, string path, bool asBase64)
        {
            using (SftpClient client = new SftpClient(ipAddress, SshPort, userName, password))
            {
                client.Connect();
                byte[] content = client.ReadAllBytes(path);
                return asBase64 ? Convert.ToBase64String(content) : Encoding.UTF8.GetString(content);
            }
        }
    }
}
