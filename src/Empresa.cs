/*
 * Holds one database name with its last-export value and the FTP settings for it, and owns an
 * IPWorks Ftp client built from those settings. The FTP_ fields must be filled before InitFTP,
 * which copies them into a new client once, so later changes to the fields do not reach that
 * client. Dispose releases the client and sets it to null, so a second Dispose does nothing.
 */
using System;

namespace IMS_Srv
{
    /// <summary>
    /// One company database found on the server, with its FTP settings from IMSXPort_Config.
    /// </summary>
    public class Empresa : IDisposable
    {
        public string Database;
        public string DataUltimaExportacao;
        public string Contribuinte = "";

        public string FTP_Address = "";
        public int FTP_Port;
        public string FTP_Login = "";
        public string FTP_Pass = "";
        public string FTP_ReadPath = "";
        public string FTP_WritePath = "";
        public bool FTP_Passive;

        public nsoftware.IPWorks.Ftp ftp;

        public Empresa(string database, string dataUltimaExportacao)
        {
            Database = database;
            DataUltimaExportacao = dataUltimaExportacao;
        }

        public void InitFTP()
        {
            ftp = new nsoftware.IPWorks.Ftp();
            ftp.RemoteHost = FTP_Address;
            ftp.RemotePort = FTP_Port;
            ftp.User = FTP_Login;
            ftp.Password = FTP_Pass;
            ftp.Passive = FTP_Passive;
        }

        public void Dispose()
        {
            if (ftp != null)
            {
                ftp.Dispose();
                ftp = null;
            }
        }
    }
}
