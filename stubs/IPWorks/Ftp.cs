// Stand-in for /n software IPWorks' Ftp component, which no package registry serves. It holds only
// the members IMS_Srv calls and hands the work on to FluentFTP: ListDirectory raises OnDirList once
// for each entry of RemotePath.
using System;
using FluentFTP;

namespace nsoftware.IPWorks
{
    public class FtpDirListEventArgs : EventArgs
    {
        public FtpDirListEventArgs(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }
    }

    public class Ftp : IDisposable
    {
        public delegate void OnDirListHandler(object sender, FtpDirListEventArgs e);

        public event OnDirListHandler OnDirList;

        private FtpClient client;

        public string RemoteHost { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public int RemotePort { get; set; }
        public bool Passive { get; set; }
        public string RemotePath { get; set; }

        public void Logon()
        {
            client = new FtpClient(RemoteHost, User, Password, RemotePort);
            client.Config.DataConnectionType = Passive ? FtpDataConnectionType.PASV : FtpDataConnectionType.PORT;
            client.Connect();
        }

        public void ListDirectory()
        {
            foreach (FtpListItem item in client.GetListing(RemotePath))
            {
                if (OnDirList != null)
                {
                    OnDirList(this, new FtpDirListEventArgs(item.Name));
                }
            }
        }

        public void Logoff()
        {
            client.Disconnect();
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
        }
    }
}
