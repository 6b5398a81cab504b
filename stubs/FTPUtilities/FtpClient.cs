// Replacement for the FTP client class that ThreadUpload calls (namespace FTPUtilities): it hands the work
// on to the FluentFTP package. The server may be given as "host:port".
using System.IO;

namespace FTPUtilities
{
    public class FtpClient
    {
        private FluentFTP.FtpClient client;
        public string RemotePath = ".";

        public FtpClient(string server, string user, string password)
        {
            string[] hostPort = server.Split(':');
            client = new FluentFTP.FtpClient(hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : 21);
            client.Credentials = new System.Net.NetworkCredential(user, password);
        }

        public void Login()
        {
            client.Connect();
        }

        // Stores the local file under RemotePath, with the remote name's file name.
        public void Upload(string localFile, string remoteName)
        {
            if (client.UploadFile(localFile, RemotePath.TrimEnd('/') + "/" + Path.GetFileName(remoteName)) == FluentFTP.FtpStatus.Failed)
                throw new IOException("upload of " + localFile + " failed");
        }

        public void Close()
        {
            client.Disconnect();
        }
    }
}
