/*
 * Holds the service's process-wide settings in static fields, together with the helpers that fill
 * and use them. LoadConfigXML has to run first, because every connection string built by
 * ConnStrSQL reads SQLServer, SQLLogin and SQLPassword. LoadConfig then reads its config row from
 * whatever database SQLDatabase names at that moment. Both loaders log failures through LogEvent
 * instead of throwing, so callers carry on with whatever values were set. The conversion helpers
 * fall back to 0 on bad input, and GetPwd decrypts stored passwords with the key and IV kept here.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;

namespace IMS_Srv
{
    /// <summary>
    /// Shared state of the service: server settings from IMS_Srv.xml, the current company's
    /// IMSXPort_Config values and the helpers Service1 uses.
    /// </summary>
    public static class MainMod
    {
        /// <summary>
        /// GetPwd hands this key and iv to TripleDES. The 24-byte key gives three-key TripleDES,
        /// and the 8-byte iv is one TripleDES block, so a stored password decrypts only with
        /// exactly these bytes.
        /// </summary>
        public static byte[] k = { 0x20, 0x75, 0xAD, 0x51, 0xFB, 0x23, 0x2E, 0x4A, 0x8D, 0x0E, 0x10, 0x13, 0x71, 0xFF, 0xF0, 0x73, 0x18, 0xB4, 0x4E, 0x38, 0xF8, 0x79, 0x31, 0x1C };
        public static byte[] iv = { 0x99, 0x27, 0xB0, 0x8A, 0x49, 0x05, 0x37, 0x0A };

        public static string SQLServer = "";
        public static string SQLLogin = "";
        public static string SQLPassword = "";
        public static string SQLDatabase = "";

        public static string FTP_Address = "";
        public static int FTP_Port = 22;
        public static string FTP_Login = "";
        public static string FTP_Pass = "";
        public static string FTP_HostKey = "";
        public static string ZIP_Password = "";

        public static string Config_HoraIni = "";
        public static string Config_HoraFim = "";
        public static string Config_DataUltimaExportacao = "";
        public static int Config_DiasCompara;
        public static string Config_DataControlo = "";
        public static string Config_CodigoFonteDados = "";
        public static string Config_Pais = "";

        /// <summary>
        /// Reads IMS_Srv.xml beside the executable: SQL Server, SFTP upload target with its host key
        /// fingerprint, and zip password.
        /// </summary>
        public static void LoadConfigXML()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // The path is built from the assembly's location, so it does not depend on the
                // current directory.
                doc.Load(Path.Combine(Path.GetDirectoryName(typeof(MainMod).Assembly.Location), "IMS_Srv.xml"));
                XmlElement cfg = doc.DocumentElement;

                // A missing element makes cfg[...] null and throws NullReferenceException. The
                // catch logs it, fields assigned before that element keep their new values, and
                // the rest keep their old ones.
                SQLServer = cfg["SQLServer"].InnerText;
                SQLLogin = cfg["SQLLogin"].InnerText;
                SQLPassword = cfg["SQLPassword"].InnerText;
                FTP_Address = cfg["FTP_Address"].InnerText;
                // drint turns a port that is not a number into 0, and that 0 replaces the default
                // 22.
                FTP_Port = drint(cfg["FTP_Port"].InnerText);
                FTP_Login = cfg["FTP_Login"].InnerText;
                FTP_Pass = cfg["FTP_Pass"].InnerText;
                ZIP_Password = cfg["ZIP_Password"].InnerText;
                FTP_HostKey = cfg["FTP_HostKey"].InnerText;
            }
            catch (Exception ex)
            {
                LogEvent(string.Format("LoadConfigXML:{0}", ex.Message), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Reads the IMSXPort_Config row of the company in SQLDatabase into the Config_ fields.
        /// </summary>
        public static void LoadConfig()
        {
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = ConnStrDBSQL();
            try
            {
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                comm.CommandText = "select * from IMSXPORT_Config";
                SqlDataReader dr = comm.ExecuteReader();
                // Only the first row returned is read. Further rows are ignored, and an empty
                // table leaves every Config_ field as it was.
                if (dr.Read())
                {
                    Config_HoraIni = dr["HoraIni"].ToString();
                    Config_HoraFim = dr["HoraFim"].ToString();
                    Config_DataUltimaExportacao = dr["DataUltimaExportacao"].ToString();
                    // A NULL DiasCompara becomes 0 through drint.
                    Config_DiasCompara = drint(dr["DiasCompara"]);
                    Config_DataControlo = dr["DataControlo"].ToString();
                    Config_CodigoFonteDados = dr["CodigoFonteDados"].ToString();
                    Config_Pais = dr["Pais"].ToString();
                }
                dr.Close();
                conn.Close();
            }
            catch (Exception ex)
            {
                LogEvent(string.Format("LoadConfig:{0}", ex.Message), EventLogEntryType.Error);
            }
            // Dispose runs after the catch, so the connection is released whether or not the query
            // failed.
            conn.Dispose();
        }

        public static string ConnStrSQL(string database)
        {
            // ConnStrDBSQL and ConnStrDBSQLMaster both build on this method, so all three strings
            // use the same server and SQL login.
            return string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", SQLServer, database, SQLLogin, SQLPassword);
        }

        public static string ConnStrDBSQL()
        {
            return ConnStrSQL(SQLDatabase);
        }

        public static string ConnStrDBSQLMaster(int timeout)
        {
            // Example: ConnStrDBSQLMaster(5) gives the master connection string followed by
            // ";Connect Timeout=5", a timeout counted in seconds.
            return ConnStrSQL("master") + ";Connect Timeout=" + timeout;
        }

        public static void LogEvent(string mensagem, EventLogEntryType tipo)
        {
            // The source is registered in the Application log on the first call; later calls only
            // write the entry.
            if (!EventLog.SourceExists("IMS_Srv"))
            {
                EventLog.CreateEventSource("IMS_Srv", "Application");
            }
            EventLog.WriteEntry("IMS_Srv", mensagem, tipo);
        }

        /// <summary>
        /// A value read from the database as int; DBNull, null and text that is not a number give 0.
        /// </summary>
        public static int drint(object valor)
        {
            try
            {
                // Convert.ToInt32 rounds a double to the nearest even integer on a tie, so 2.5
                // gives 2 and 3.5 gives 4. A string is parsed with the current culture.
                return Convert.ToInt32(valor);
            }
            catch
            {
                return 0;
            }
        }

        public static double drdouble(object valor)
        {
            try
            {
                // Unlike SQLToCurr, a string here is parsed with the current culture. Where the
                // decimal separator is a comma, "12.5" can give a different number or fall back to
                // 0. DBNull gives 0.
                return Convert.ToDouble(valor);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Number written as SQL text (decimal point) as double; anything else gives 0.
        /// </summary>
        public static double SQLToCurr(string valor)
        {
            double v = 0;
            // NumberStyles.Any also accepts sign and thousands separators, so "1,234.50" gives
            // 1234.5 and "-3" gives -3. When parsing fails, TryParse sets v to 0.
            double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out v);
            return v;
        }

        /// <summary>
        /// Rounds valor to casas decimals: modo 1 normal (half away from zero), 2 defeito (down),
        /// 3 excesso (up).
        /// </summary>
        public static double ArredondaVal(double valor, int casas, int modo)
        {
            // The cast to decimal keeps 15 significant digits, so 2.345 becomes exactly 2.345
            // instead of the binary value just below it. With casas 2: modo 1 gives 2.35, modo 2
            // gives Floor(234.5)/100 = 2.34, and modo 3 gives 2.35. For -2.345, modo 2 gives
            // -2.35, because Floor goes toward negative infinity. NaN, or a value beyond decimal's
            // range, throws at this cast.
            decimal v = (decimal)valor;
            decimal f = (decimal)Math.Pow(10, casas);
            if (modo == 2)
            {
                return (double)(Math.Floor(v * f) / f);
            }
            if (modo == 3)
            {
                return (double)(Math.Ceiling(v * f) / f);
            }
            // Every modo other than 2 or 3 lands here. Math.Round on decimal throws
            // ArgumentOutOfRangeException when casas is below 0 or above 28.
            return (double)Math.Round(v, casas, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// A password stored encrypted with TripleDES(k, iv); an empty or undecryptable value gives "".
        /// </summary>
        public static string GetPwd(string valor)
        {
            try
            {
                // A new TripleDES is built on each call with the shared k and iv. Any exception,
                // including from a null or non-Base64 valor, is caught and gives "".
                return new TripleDES(k, iv).Decrypt(valor);
            }
            catch
            {
                return "";
            }
        }
    }
}
