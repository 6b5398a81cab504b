/*
 * Copies a local file to a TMP-prefixed name beside it, then sends that copy to an FTP server and
 * deletes it. The copy runs while the shared Mutex is held, so other holders of that mutex are
 * kept out only during the copy and not during the upload. The instance lock makes calls to UpLoad
 * on the same object run one at a time.
 */
using System;
using FTPUtilities;
using System.IO;
using System.Threading;

public class ThreadUpload
{
    private string filename = "Filename";
    private string filenameDest = "Filename";
    private string password = "anonymous@anonymous.net";
    private string remotePath = ".";
    private string server = "localhost";
    private object thisLock = new Object();
    private string username = "anonymous";
    private Mutex myMutex;

    public ThreadUpload(string server, string remotePath, string username, string password, string filename, Mutex mut)
    {
        this.server = server;
        this.remotePath = remotePath;
        this.username = username;
        this.password = password;
        this.filename = filename;
        // For example, "data/log.txt" becomes "data" + separator + "TMPlog.txt".
        this.filenameDest = Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + "TMP" + Path.GetFileName(filename);
        myMutex = mut;
    }

    public void UpLoad()
    {
        lock (thisLock)
        {
            // The finally releases the mutex whether the copy succeeds or fails. A failed copy
            // ends the method before any FTP work starts.
            if (myMutex.WaitOne())
            {
                try
                {
                    File.Copy(this.filename, this.filenameDest, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Caught Error ftp.Copy:" + e.Message);
                    System.Threading.Thread.Sleep(200);
                    return;
                }
                finally
                {
                    myMutex.ReleaseMutex();
                }
            }

            // If WaitOne returns false, no copy is made and the upload still goes ahead.
            FtpClient ftp = new FtpClient(server, username, password);
            ftp.RemotePath = remotePath;

            try
            {
                ftp.Login();
            }
            catch (Exception e)
            {
                Console.WriteLine("Caught Error ftp.login:" + e.Message);
                // The temporary copy is removed before leaving, so a failed login leaves nothing
                // behind.
                File.Delete(this.filenameDest);
                ftp.Close();
                return;
            }

            try
            {
                ftp.Upload(filenameDest, filename);
            }
            catch (Exception e)
            {
                Console.WriteLine("Caught Error ftp.Upload:" + e.Message);
                System.Threading.Thread.Sleep(200);
            }
            finally
            {
                // Deletes the temporary copy whether the upload succeeded or failed.
                File.Delete(this.filenameDest);
            }
            try
            {
                ftp.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("Caught Error ftp.Close:" + e.Message);
                System.Threading.Thread.Sleep(200);
            }
        }
    }
}
