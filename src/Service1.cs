/*
 * Runs as a Windows service that, for each company database on the SQL Server, builds product,
 * client and stock-movement extract files and uploads them as a password-protected zip over SFTP.
 * Every ten minutes tmrValid lists an FTP directory, and ftpValid_OnDirList turns the matching
 * file names into an encrypted value that DataProcVal checks and into the list of tax numbers
 * allowed to export. Every 30 seconds tmrMain walks listaEmpresas, and each company that passes
 * both checks and is inside its configured hour window gets one daily run and one pending request
 * through ProcessaDados. ProcessaDados chains ProcessaClientes, ProcessaProdutos and
 * ProcessaMovProduto, which rebuild shared work tables, and then CriaFicheiros, which writes and
 * uploads the files. These steps take no database argument and rely on MainMod state set per
 * company in tmrMain_Elapsed, and listaEmpresas doubles as the lock that keeps the two timer
 * handlers apart.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using System.Data.SqlClient;
using System.IO;
using C1.C1Zip;
using Renci.SshNet;

namespace IMS_Srv
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Export timer. Its handler stops it for the length of each tick and starts it again on
        /// the way out, so ticks never overlap.
        /// </summary>
        private Timer tmrMain;
        /// <summary>
        /// Refresh timer for the FTP listing. Its handler rebuilds listaContribuintes and then
        /// restarts both timers.
        /// </summary>
        private Timer tmrValid;
        /// <summary>
        /// Companies found by CarregaListaEmpresas, each holding its config row and FTP settings.
        /// The list object is also the lock that both timer handlers share, so it is cleared and
        /// refilled but never replaced by a new instance.
        /// </summary>
        List<Empresa> listaEmpresas = new List<Empresa>();

        /// <summary>
        /// Nine-character values cut from the celsif names in the FTP listing. A company is
        /// exported only if its ContribuinteEmpresa text is in this list, and List.Contains
        /// compares exactly, so case and spaces must match.
        /// </summary>
        List<string> listaContribuintes = new List<string>();
        /// <summary>
        /// FTP client used only for the periodic directory listing. Its results arrive through the
        /// ftpValid_OnDirList event and not as a return value.
        /// </summary>
        nsoftware.IPWorks.Ftp ftpValid = new nsoftware.IPWorks.Ftp();

        public Service1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds both timers, loads the XML configuration before the export timer starts, and then
        /// runs one listing at once so that the contributor list and the stored validity value are
        /// filled without waiting for the first 10-minute refresh.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            tmrMain = new System.Timers.Timer();
            // 30,000 ms is 30 seconds. Because the handler stops the timer while it works and
            // restarts it at the end, the next tick comes 30 seconds after the previous one ends,
            // not after it started.
            tmrMain.Interval = 30000;
            tmrMain.Elapsed += new ElapsedEventHandler(tmrMain_Elapsed);

            tmrValid = new System.Timers.Timer();
            // 600,000 ms, so the listing is refreshed every 10 minutes.
            tmrValid.Interval = 600000;
            tmrValid.Elapsed += new ElapsedEventHandler(tmrValid_Elapsed);


            MainMod.LoadConfigXML();
            // tmrMain starts before the first listing below. If that listing takes longer than 30
            // seconds, the first ticks see an empty listaContribuintes and skip every company.
            tmrMain.Start();

            ftpValid.RemoteHost = "ftp.example";
            ftpValid.User = "<ftp-user>";
            ftpValid.Password = "<ftp-password>";
            ftpValid.RemotePort=21;
            // Passive mode makes the client open the data connection that the directory listing
            // uses.
            ftpValid.Passive = true;
            // The handler must be attached before the first ListDirectory call in checkftpe,
            // because this event is the only place where listing results are read.
            ftpValid.OnDirList += new nsoftware.IPWorks.Ftp.OnDirListHandler(ftpValid_OnDirList);
            checkftpe();

            tmrValid.Start();
        }

        /// <summary>
        /// Called for each entry that ListDirectory reports. A 15-character name starting with
        /// jalridor yields the text from index 5 on, which is 10 characters (15 − 5), the length
        /// DataProcVal later demands. That text is encrypted and written into every company already
        /// loaded. A 15-character name starting with celsif yields its last nine characters (15 −
        /// 6) as a contributor entry.
        /// </summary>
        void ftpValid_OnDirList(object sender, nsoftware.IPWorks.FtpDirListEventArgs e)
        {
            String f = e.FileName;
            if (f.StartsWith("jalridor") && f.Length==15)
            {
                String r = f.Substring(5);
                try
                {
                    // DataProcVal builds its TripleDES from the same MainMod.k and MainMod.iv
                    // pair, and that shared pair is what lets it decrypt the value written here.
                    TripleDES t = new TripleDES(MainMod.k, MainMod.iv);
                    String enc = t.Encrypt(r);

                    // Every loaded company gets the same encrypted text. If listaEmpresas is still
                    // empty, nothing is stored. A connection or update failure ends the loop at
                    // that company, so the companies after it keep their old value.
                    foreach (Empresa em in listaEmpresas)
                    {
                        SqlConnection sql = new SqlConnection();
                        sql.ConnectionString = MainMod.ConnStrSQL(em.Database);
                        sql.Open();
                        SqlCommand com = new SqlCommand();
                        com.Connection = sql;
                        // The UPDATE has no WHERE clause, so every row of ImsXPort_config receives
                        // the value.
                        com.CommandText = "Update ImsXPort_config set jalridor_password=@p ";
                        com.Parameters.Add("@p", SqlDbType.Text).Value = enc;
                        com.ExecuteNonQuery();
                        sql.Close();
                        sql.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    MainMod.LogEvent(string.Format("ftpValid_OnDirList:{0}", ex.Message), EventLogEntryType.Error);
                }
            }

            if (f.StartsWith("celsif") && f.Length == 15)
            {
                try
                {
                    String r = f.Substring(6);
                    // Entries are appended without a duplicate check. Duplicates do not change the
                    // result of the Contains test in tmrMain_Elapsed.
                    listaContribuintes.Add(r);
                }
                catch (Exception ex)
                {
                    MainMod.LogEvent(string.Format("ftpValid_OnDirList:{0}", ex.Message), EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Loads the company list first when it is empty, because the jalridor value is written
        /// only into companies already in listaEmpresas. Logon, listing and logoff run in that
        /// order on the shared ftpValid client. Any failure, including one in the list load, is
        /// logged here and the method returns normally, keeping whatever the handler collected
        /// before the failure.
        /// </summary>
        private void checkftpe()
        {
            try
            {
                if (listaEmpresas.Count == 0)
                {
                    CarregaListaEmpresas(); //verifica as empresas do servidor
                }

                ftpValid.RemotePath = "/ims";
                ftpValid.Logon();
                ftpValid.ListDirectory();
                ftpValid.Logoff();
            }
            catch (Exception e)
            {
                MainMod.LogEvent(string.Format("checkftpe:{0}",e.Message), EventLogEntryType.Error);
            }
        }

        private void tmrValid_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Both timers stop so no export tick starts while listaContribuintes is rebuilt. The
            // list is replaced, not cleared, so tax numbers that vanished from the listing stop
            // being exported. If the listing fails, the list stays empty and nothing is exported
            // until the next refresh.
            // The lock waits for a running export tick to end, so the tick is never restarted
            // while it runs.
            lock (listaEmpresas)
            {
                tmrMain.Stop();
                tmrValid.Stop();
                listaContribuintes = new List<string>();
                checkftpe();
                tmrValid.Start();
                tmrMain.Start();
            }
        } 

        /// <summary>
        /// Rebuilds listaEmpresas from every database whose name matches the LIKE pattern
        /// eurogest%, sorted by name. A database is kept only if it opens and its IMSXPort_Config
        /// query returns a row. Failures for one database skip only that database. A failure in the
        /// master query or outside the inner handlers is swallowed, which leaves the list empty or
        /// partly filled, and callers load again on a later pass while the count is zero.
        /// </summary>
        private void CarregaListaEmpresas()
        {
            try
            {
                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = MainMod.ConnStrDBSQLMaster(30);
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                // sysdatabases has one row per database on the server, so the company set is
                // decided only by the name pattern.
                comm.CommandText = "select * from sysdatabases where name like 'eurogest%' Order by Name";
                SqlDataAdapter adap = new SqlDataAdapter(comm);
                DataTable dt = new DataTable();
                adap.Fill(dt);
                // The rows are copied into the DataTable and the master connection is closed
                // before any company connection opens, so only one connection is held at a time.
                conn.Close();
                conn.Dispose();

                // The list is cleared only after the master query has succeeded, so a failure
                // there keeps the old entries. It is cleared and not replaced, because the list
                // object is the timer lock.
                listaEmpresas.Clear();

                foreach (DataRow row in dt.Rows)
                {
                    string empresaDB =row["name"].ToString();
                    SqlConnection sql = new SqlConnection();
                    sql.ConnectionString =MainMod.ConnStrSQL(empresaDB);
                    // A connection failure that raises SqlException skips this database silently.
                    // Any other exception type reaches the outer catch and ends the whole load.
                    try
                    {
                        sql.Open();
                    } catch (SqlException) {
                        // ignora
                        continue;
                    }

                    SqlCommand com = new SqlCommand();
                    com.Connection = sql;
                    // The ParamGeral subquery must give at most one value, or SQL Server raises an
                    // error and the SqlException handler skips the database. If IMSXPort_Config
                    // has several rows, only the first one read is used.
                    com.CommandText = "select IMSXPort_Config.*, (Select ContribuinteEmpresa from ParamGeral) as ContribuinteEmpresa from IMSXPort_Config";
                    try
                    {
                        SqlDataReader dr = com.ExecuteReader();
                        if (dr.Read())
                        {
                            Empresa e = new Empresa(empresaDB,dr["DataUltimaExportacao"].ToString());
                            e.Contribuinte = dr["ContribuinteEmpresa"].ToString();

                            e.FTP_Address = dr["FTP_Servidor"].ToString();
                            e.FTP_Port = MainMod.drint(dr["FTP_Porta"]);
                            e.FTP_Login = dr["FTP_Login"].ToString();
                            e.FTP_Pass = MainMod.GetPwd(dr["FTP_Password"].ToString());
                            e.FTP_ReadPath = dr["FTP_PathRead"].ToString();
                            e.FTP_WritePath = dr["FTP_PathWrite"].ToString();
                            // Passive mode is set only when MainMod.drint returns exactly 1 for
                            // FTP_Passivo.
                            e.FTP_Passive = MainMod.drint(dr["FTP_Passivo"]) == 1;
                            // InitFTP runs before the entry joins the list, so every listed
                            // company has had it called.
                            e.InitFTP();

                            listaEmpresas.Add(e);
                            dr.Close();
                        }
                        else
                        {
                            // A database without a config row is closed and left out of the list.
                            dr.Close();
                            sql.Close();
                            continue;
                        }
                    }
                    catch (SqlException)
                    {
                        // ignora
                        sql.Close();
                        continue;
                    }
                    sql.Close();
                }
            }
            catch (Exception )
            {
                //ignora no arranque
            }
        }

        /// <summary>
        /// Validity check run for each company before every export. It reads jalridor_password and
        /// decrypts it with the shared key pair. It returns true only when the plain text is
        /// exactly 10 characters, parses as a date, and today's yyyy-MM-dd text does not sort after
        /// it. An empty value, a missing row or any failure returns false, and then tmrMain_Elapsed
        /// skips that company and every later one on that tick.
        /// </summary>
        private bool DataProcVal(string empresaDB)
        {
            TripleDES t = new TripleDES(MainMod.k, MainMod.iv);

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrSQL(empresaDB);
            try
            {
                conn.Open();
            }catch(Exception e){
                MainMod.LogEvent(string.Format("DataProcVal:{0}", e.Message), EventLogEntryType.Error);
                return false;
            }

            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;
            comm.CommandText = "select jalridor_password from ImsXPort_config  ";
            string encript = "";
            try
            {
                // With no row, ExecuteScalar returns null and ToString throws into the catch. A
                // NULL column gives DBNull, whose text is empty and is rejected just below.
                encript = comm.ExecuteScalar().ToString();
            }
            catch (Exception e)
            {
                MainMod.LogEvent(string.Format("DataProcVal:{0}", e.Message), EventLogEntryType.Error);
                return false;
            }

            if (encript.Trim().Length == 0)
            {
                conn.Close();
                conn.Dispose();
                return false;
            }

            string temp = "";
            try
            {
                // Text that does not decrypt makes the company count as not valid. No error is
                // logged for this case.
                temp = t.Decrypt(encript);
            }
            catch(Exception e)
            {
                conn.Close();
                conn.Dispose();
                return false;
            }


            conn.Close();
            conn.Dispose();

            // The length test comes first, so only text shaped like yyyy-MM-dd reaches the parse
            // and the text comparison.
            if (temp.Length == 10)
            {
                //Esta tudo bem;
                DateTime valDate = new DateTime();
                try
                {
                    // Text that DateTime.Parse rejects under the current culture makes the company
                    // count as not valid.
                    valDate = DateTime.Parse(temp);
                }
                catch
                {
                    return false;
                }

                // Two yyyy-MM-dd texts compare in date order because their digits sit in the same
                // positions. When today is later than the stored day the result is 1 and the check
                // fails. When they are equal the result is 0, so the stored day itself is the last
                // valid day.
                int rs = string.Compare(DateTime.Now.ToString("yyyy-MM-dd"), temp);
                if (rs == 1)
                    return false;
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// For each loaded company, in list order, it runs the validity check and the contributor
        /// check, then the daily run and one pending request, but only while the current time is
        /// inside the configured window. When the company list is empty, the tick only loads it, so
        /// the first export can happen no sooner than the next tick.
        /// </summary>
        void tmrMain_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped for the length of the tick so a slow export is not re-entered.
            // Every path out of this handler, an exception included, starts it again. The lock
            // keeps the listing refresh (tmrValid_Elapsed) from running beside the tick.
            tmrMain.Stop();

            try
            {
                lock (listaEmpresas)
                {
                    if (listaEmpresas.Count == 0)
                    {
                        CarregaListaEmpresas(); //verifica as empresas do servidor
                        tmrMain.Start();
                    }
                    else
                    {
                        foreach (Empresa em in listaEmpresas)
                        {
                            // A failed validity check ends the whole tick and not just this
                            // company, so the companies after it wait for the next tick.
                            if (!DataProcVal(em.Database)) 
                            {
                                tmrMain.Start();
                                return;
                            }

                            // A company whose tax number is not in the current listing is skipped
                            // without logging.
                            if(!listaContribuintes.Contains(em.Contribuinte)) {
                                continue;
                            }

                            bool OK = false;
                            DateTime datenow = DateTime.Now;
                            String timenow = datenow.ToString("HH:mm");

                            // The methods called below take no database name. The company being
                            // processed is recorded in MainMod here, and
                            // ActualizaUltDataProcessamento later uses it to find the matching
                            // list entry by name.
                            MainMod.SQLDatabase = em.Database;


                            // The last export date comes from the in-memory Empresa, which
                            // ActualizaUltDataProcessamento keeps current, and not from a new read
                            // of the database.
                            MainMod.Config_DataUltimaExportacao = em.DataUltimaExportacao;

                            // Once today has been exported, the company goes on only if a request
                            // is still pending.
                            if (datenow.ToString("yyyy-MM-dd") == MainMod.Config_DataUltimaExportacao)
                            {
                                //se ja foi exportado a data limite e nao tem pedidos de exportacacao, nao continua
                                if (!TemPedidos())
                                    continue;

                            }

                            // Loads the settings that the window check and ProcessaDados read from
                            // MainMod, such as Config_HoraIni, Config_HoraFim and
                            // Config_DiasCompara.
                            MainMod.LoadConfig();

                            // Both bounds are inclusive comparisons of HH:mm text. With HoraIni
                            // 08:00 and HoraFim 20:00, 07:59 fails the first test (-1), while
                            // 08:00 and 20:00 both pass. A window that crosses midnight, such as
                            // 22:00 to 02:00, never passes.
                            int res = string.Compare(timenow, MainMod.Config_HoraIni);
                            if (res != -1)
                            {
                                int res2 = string.Compare(MainMod.Config_HoraFim, timenow);
                                if (res2 != -1)
                                {
                                    OK = true;
                                }
                            }

                            if (OK)
                            {
                                // The daily run passes 0 as the request number, and ProcessaDados
                                // treats 0 as the automatic run that moves the last export date
                                // forward.
                                if (datenow.ToString("yyyy-MM-dd") != MainMod.Config_DataUltimaExportacao)
                                {
                                    ProcessaDados(datenow, 0);
                                }

                                //Ver se exitem Pedidos por processar
                                SqlConnection conn = new SqlConnection();
                                conn.ConnectionString = MainMod.ConnStrDBSQL();

                                int numregisto = 0;
                                String pdata = "";

                                // Reads only the oldest pending request, which is the lowest
                                // numregisto with Processado NULL or 0, so at most one request per
                                // company is handled each tick. A failure here is ignored and
                                // leaves numregisto at 0, so no request runs.
                                try
                                {
                                    conn.Open();

                                    SqlCommand comm = new SqlCommand();
                                    comm.Connection = conn;
                                    comm.CommandText = "Select top 1 * from IMSXPORT_Pedidos where isnull(Processado,0)=0 order by numregisto";
                                    SqlDataReader dr = comm.ExecuteReader();

                                    if (dr.Read())
                                    {
                                        numregisto = MainMod.drint(dr["numregisto"]);
                                        pdata = dr["data"].ToString();
                                    }
                                    dr.Close();
                                    dr.Dispose();

                                    conn.Close();

                                }
                                catch
                                {
                                }

                                conn.Dispose();


                                if (numregisto != 0)
                                {
                                    // The request day is taken from the data text by position:
                                    // characters 0–3 give the year, 5–6 the month and 8–9 the day,
                                    // so the text must follow a yyyy-MM-dd layout. Other text
                                    // throws here and ends the tick, and the finally block then
                                    // restarts the timer.
                                    int ano = MainMod.drint(pdata.Substring(0, 4));
                                    int mes = MainMod.drint(pdata.Substring(5, 2));
                                    int dia = MainMod.drint(pdata.Substring(8, 2));

                                    DateTime ddata = new DateTime(ano, mes, dia);
                                    // A request that ProcessaDados completes is marked there. One
                                    // that fails stays pending and is picked again on a later
                                    // tick.
                                    ProcessaDados(ddata, numregisto);

                                }

                            }
                        }
                        tmrMain.Start();
                    }
                }
            }
            finally
            {
                tmrMain.Start();
            }
        }

        /// <summary>
        /// Returns true when IMSXPORT_Pedidos has at least one row whose Processado is NULL or 0.
        /// Open and query errors are logged and reported as false, which tmrMain_Elapsed reads as
        /// no work left after today's export.
        /// </summary>
        private bool TemPedidos()
        {
            bool vret = false;

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrDBSQL();
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                MainMod.LogEvent(string.Format("TemPedidos:{0}", ex.Message), EventLogEntryType.Error);
                return false;
            }

            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;
            comm.CommandText = "Select top 1 * from IMSXPORT_Pedidos where isnull(Processado,0)=0 order by numregisto";
            try
            {
                SqlDataReader dr = comm.ExecuteReader();

                if (dr.Read())
                {
                    vret = true;
                }

                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                MainMod.LogEvent(string.Format("TemPedidos:{0}", ex.Message), EventLogEntryType.Error);
                conn.Close();
                conn.Dispose();
                return false;
            }

            conn.Close();
            conn.Dispose();

            return vret;
        }

        /// <summary>
        /// Runs one export. For the daily run (numregistopedido 0) the main day is the day before
        /// data, and for a request it is data itself. The comparison day is shifted by
        /// Config_DiasCompara: with -28, a daily run on day D uses D-1 and D-29, and a request for
        /// day R uses R and R-28. Nothing runs when the main day is before Config_DataControlo. The
        /// method returns false at the first step that fails.
        /// </summary>
        private bool ProcessaDados(DateTime data, int numregistopedido)
        {
            bool vret = true;
            // 2 marks a request that was skipped because its day lies before Config_DataControlo.
            // The value becomes 1 once the export has run.
            int processado=2;

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrDBSQL();
            try
            {
                conn.Open();
            }catch(Exception ex){
                MainMod.LogEvent(string.Format("ProcessaDados:{0}", ex.Message), EventLogEntryType.Error);
                return false;
            }

            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;

            String datanini="";
            String datanfin="";
            if (numregistopedido != 0)
            {
                datanini = data.ToString("yyyy-MM-dd");
                datanfin = data.AddDays(MainMod.Config_DiasCompara).ToString("yyyy-MM-dd");
            }
            else
            {
                //Em Automatico subtrai sempre mais um dia, para gerar sempre os dias que faltam apurar
                datanini = data.AddDays(-1).ToString("yyyy-MM-dd");
                datanfin = data.AddDays(MainMod.Config_DiasCompara-1).ToString("yyyy-MM-dd");
            }

            // Dates are yyyy-MM-dd text, so comparing the strings orders them by date.
            if(string.Compare(datanini, MainMod.Config_DataControlo)>=0) {
                    
                if (string.Compare(datanfin, MainMod.Config_DataControlo) >= 0)
                {
                    // Comparison pass: rebuilds the client and product work tables and stores the
                    // comparison day's movements in IMSXPORT_MovProdutoEnviadoN4. CriaFicheiros
                    // later writes that table as the second movement file.
                    vret = ProcessaClientes();
                    if (!vret)
                        return false;
                    vret = ProcessaProdutos();
                    if (!vret)
                        return false;

                    vret = ProcessaMovProduto(datanfin,datanfin,true);
                    if (!vret)
                        return false;
                }

                // Each Processa step empties its work table first, so this main pass starts again
                // from the full filtered product and client lists, whatever the comparison pass
                // left behind.
                vret = ProcessaClientes();
                if (!vret)
                    return false;

                vret = ProcessaProdutos();
                if (!vret)
                    return false;

                vret = ProcessaMovProduto(datanini, datanfin, false);
                if (!vret)
                    return false;

                // Files are written and uploaded even when the comparison pass was skipped. In
                // that case the N4 file holds whatever IMSXPORT_MovProdutoEnviadoN4 already has
                // for datanfin.
                vret = CriaFicheiros(datanini,datanfin);
                processado = 1;
                if (vret)
                {
                    // Only the daily run moves the last export date. It records data and not
                    // datanini, because tmrMain_Elapsed compares the stored date with today.
                    if (numregistopedido == 0)
                    {
                        ActualizaUltDataProcessamento(data.ToString("yyyy-MM-dd"));
                    }
                }

            }

            // A failed step leaves the request untouched, with Processado still NULL or 0, so a
            // later tick retries it. A failure of this update is only logged, and the method still
            // reports success.
            if (vret)
            {
                if (numregistopedido != 0)
                {
                    comm.CommandText = "Update IMSXPORT_Pedidos set Processado=@proc Where numregisto=@numregisto";
                    comm.Parameters.Add("@numregisto", SqlDbType.Int).Value = numregistopedido;
                    comm.Parameters.Add("@proc", SqlDbType.Int).Value = processado;
                    try
                    {
                        comm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        MainMod.LogEvent(string.Format("ProcessaDados:{0}", ex.Message), EventLogEntryType.Error);
                    }
                }
            }

            conn.Close();
            conn.Dispose();

            return vret;
        }

        /// <summary>
        /// Writes an audit row to IMSXPort_Log with MainMod.SQLLogin, the date as yyyy-MM-dd and
        /// the time as HH:mm:ss. Errors go to the event log and are not thrown, so a failed audit
        /// write does not fail the export.
        /// </summary>
        private void RegistaLog(string Evento)
        {
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrDBSQL();
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                MainMod.LogEvent(string.Format("RegistaLog:{0}", ex.Message), EventLogEntryType.Error);
                return;
            }

            DateTime now = DateTime.Now;

            SqlCommand comm = new SqlCommand();
            comm.CommandText = " Insert into IMSXPort_Log (utilizador,data,hora,evento) VALUES (@utilizador,@data,@hora,@evento)";
            comm.Connection = conn;
            comm.Parameters.Add("@utilizador", SqlDbType.VarChar, 128).Value = MainMod.SQLLogin; // Definida Constante
            comm.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = now.ToString("yyyy-MM-dd");
            // now already has Local kind, so ToLocalTime returns the same time.
            comm.Parameters.Add("@hora", SqlDbType.VarChar, 10).Value = now.ToLocalTime().ToString("HH:mm:ss");
            comm.Parameters.Add("@evento", SqlDbType.Text).Value = Evento;
            try
            {
                comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                MainMod.LogEvent(string.Format("RegistaLog (Srv):{0}", ex.Message), EventLogEntryType.Error);
            }
            conn.Close();
            conn.Dispose();
        }

        /// <summary>
        /// Disposes each Empresa and empties the list. CarregaListaEmpresas clears entries without
        /// disposing them, so this is the only place where Empresa objects are disposed.
        /// </summary>
        protected override void OnStop()
        {
            foreach (Empresa em in listaEmpresas)
            {
                em.Dispose();
            }
            listaEmpresas.Clear();
        }

        /// <summary>
        /// Records a finished daily run. MainMod and the matching Empresa are updated in memory
        /// before the database is written, and the list entry is matched on MainMod.SQLDatabase
        /// without regard to case. So even when the UPDATE fails and is only logged,
        /// tmrMain_Elapsed treats today as exported for as long as that list entry exists. Open is
        /// outside any try, so a connection failure goes back up to the caller.
        /// </summary>
        private void ActualizaUltDataProcessamento(string data)
        {

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrDBSQL();
            conn.Open();

            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;
            MainMod.Config_DataUltimaExportacao = data;

            foreach (Empresa em in listaEmpresas)
            {
                if (em.Database.ToLower() == MainMod.SQLDatabase.ToLower())
                {
                    em.DataUltimaExportacao = data;
                    break;
                }
            }

            // There is no WHERE clause, so every row of IMSXPORT_Config gets the date.
            comm.CommandText = "UPDATE IMSXPORT_Config Set DataUltimaExportacao=@DataUltimaExportacao ";
            comm.Parameters.Add("@DataUltimaExportacao", SqlDbType.VarChar, 10).Value = data;

            try
            {
                comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                MainMod.LogEvent(string.Format("ActualizaUltDataProcessamento:{0}", ex.Message), EventLogEntryType.Error);
            }

            conn.Close();
            conn.Dispose();
        }

        /// <summary>
        /// Writes four extract files to the temp folder, zips them with a password and uploads the
        /// zip over SFTP. pdata is the main day and pdatan4 the comparison day, both as yyyy-MM-dd
        /// text. Code conversion runs first, and if it fails no file is written. Returns false when
        /// conversion, file writing, connection or upload fails. Every exception is caught and
        /// logged, so the method does not throw.
        /// </summary>
        private bool CriaFicheiros(String pdata,String pdatan4)
        {
            bool vret = true;
            try
            {

                if (!ConverteEquivalencias())
                {
                    return false;
                }

                // The characters at 0–3, 5–6 and 8–9 are kept, so a YYYY-MM-DD text loses its two
                // hyphens and becomes eight digits.
                String Data = pdata.Substring(0, 4) + pdata.Substring(5, 2) + pdata.Substring(8, 2);
                String DataN4 = pdatan4.Substring(0, 4) + pdatan4.Substring(5, 2) + pdatan4.Substring(8, 2);

                // Each file name is a three-letter prefix, the eight-digit day, and then "d." with
                // Config_CodigoFonteDados as the extension. When both days are equal, filepathv
                // and filepathvn4 are the same path, and the comparison file overwrites the main
                // one.
                String filepathp = Path.GetTempPath() + "ptp" + Data + "d." + MainMod.Config_CodigoFonteDados;
                String filepaths = Path.GetTempPath() + "pts" + Data + "d." + MainMod.Config_CodigoFonteDados;
                String filepathv = Path.GetTempPath() + "ptv" + Data + "d." + MainMod.Config_CodigoFonteDados;
                String filepathvn4 = Path.GetTempPath() + "ptv" + DataN4 + "d." + MainMod.Config_CodigoFonteDados;




                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = MainMod.ConnStrDBSQL();
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.CommandText = " Select * from IMSXPORT_TransaProdutos";
                comm.Connection = conn;

                SqlDataReader dr = comm.ExecuteReader();

                // FileMode.Create truncates any file left from an earlier run for the same day.
                FileStream fs = new FileStream(filepathp, FileMode.Create);

                // Each row becomes one line ending in CRLF, with 15 comma-separated fields, each
                // wrapped in double quotes. The line is encoded with Encoding.Default, which is
                // the system's ANSI code page.
                while (dr.Read())
                {
                    StringBuilder linha = new StringBuilder();

                    

                    //" C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14,C15"
                    linha.AppendFormat("\"{0}\"", dr["c1"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c2"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c3"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c4"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c5"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c6"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c7"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c8"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c9"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c10"]); linha.Append(",");

                    linha.AppendFormat("\"{0}\"", dr["c11"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c12"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c13"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c14"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c15"]);

                    linha.Append("\r\n");

                    Byte[] bits = System.Text.Encoding.Default.GetBytes(linha.ToString());
                    fs.Write(bits, 0, bits.Length);

                }
                dr.Close();
                fs.Flush();
                fs.Close();

                comm = new SqlCommand();
                comm.CommandText = " Select * from IMSXPORT_TransaClientes";
                comm.Connection = conn;

                dr = comm.ExecuteReader();

                fs = new System.IO.FileStream(filepaths, FileMode.Create);

                // Same line format as the product file, with 29 fields per client.
                while (dr.Read())
                {
                    StringBuilder linha = new StringBuilder();

                    //C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14,C15,C16,C17,C18,C19,C20,C21,C22,C23,C24,C25,C26,C27,C28,C29                    
                    linha.AppendFormat("\"{0}\"", dr["c1"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c2"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c3"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c4"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c5"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c6"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c7"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c8"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c9"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c10"]); linha.Append(",");

                    linha.AppendFormat("\"{0}\"", dr["c11"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c12"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c13"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c14"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c15"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c16"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c17"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c18"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c19"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c20"]); linha.Append(",");

                    linha.AppendFormat("\"{0}\"", dr["c21"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c22"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c23"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c24"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c25"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c26"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c27"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c28"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c29"]);

                    linha.Append("\r\n");

                    Byte[] bits = System.Text.Encoding.Default.GetBytes(linha.ToString());
                    fs.Write(bits, 0, bits.Length);

                }
                dr.Close();
                fs.Flush();
                fs.Close();


                comm = new SqlCommand();
                // Only rows stored for the main day are written. mc11 is C11 converted to int by
                // SQL Server and is written in place of C11.
                comm.CommandText = " Select *,mc11=convert(int,c11) from IMSXPORT_MovProdutoEnviado where data=@data";
                comm.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = pdata;
                comm.Connection = conn;

                dr = comm.ExecuteReader();

                fs = new System.IO.FileStream(filepathv, FileMode.Create);

                while (dr.Read())
                {
                    StringBuilder linha = new StringBuilder();
                    
                    //C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14
                    linha.AppendFormat("\"{0}\"", dr["c1"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c2"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c3"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c4"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c5"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c6"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c7"]); linha.Append(",");
                    //c8,c9 sem aspas
                    linha.AppendFormat("{0}", dr["c8"]); linha.Append(",");
                    linha.AppendFormat("{0}", dr["c9"]); linha.Append(",");

                    linha.AppendFormat("\"{0}\"", dr["c10"]); linha.Append(",");
                    linha.AppendFormat("{0}", dr["mc11"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c12"]); linha.Append(",");

                    linha.AppendFormat("\"{0}\"", dr["c13"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c14"]);

                    linha.Append("\r\n");

                    Byte[] bits = System.Text.Encoding.Default.GetBytes(linha.ToString());
                    fs.Write(bits, 0, bits.Length);

                }
                dr.Close();
                fs.Flush();
                fs.Close();


                comm = new SqlCommand();
                // Same format as the main movement file, but read from
                // IMSXPORT_MovProdutoEnviadoN4 for the comparison day.
                comm.CommandText = " Select *,mc11=convert(int,c11) from IMSXPORT_MovProdutoEnviadoN4 where data=@data";
                comm.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = pdatan4;
                comm.Connection = conn;

                dr = comm.ExecuteReader();

                fs = new System.IO.FileStream(filepathvn4, FileMode.Create);

                while (dr.Read())
                {
                    StringBuilder linha = new StringBuilder();
                    
                    //C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14
                    linha.AppendFormat("\"{0}\"", dr["c1"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c2"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c3"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c4"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c5"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c6"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c7"]); linha.Append(",");
                    //c8,c9 sem aspas
                    linha.AppendFormat("{0}", dr["c8"]); linha.Append(",");
                    linha.AppendFormat("{0}", dr["c9"]); linha.Append(",");

                    linha.AppendFormat("\"{0}\"", dr["c10"]); linha.Append(",");
                    linha.AppendFormat("{0}", dr["mc11"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c12"]); linha.Append(",");

                    linha.AppendFormat("\"{0}\"", dr["c13"]); linha.Append(",");
                    linha.AppendFormat("\"{0}\"", dr["c14"]);

                    linha.Append("\r\n");

                    Byte[] bits = System.Text.Encoding.Default.GetBytes(linha.ToString());
                    fs.Write(bits, 0, bits.Length);

                }
                dr.Close();
                fs.Flush();
                fs.Close();
                fs.Dispose();





                //Gera o zip protegido por Password
                String filepathzip = Path.GetTempPath()+MainMod.Config_Pais + Data + "d" + MainMod.Config_CodigoFonteDados + ".zip";
                
                // The zip is named Config_Pais, then the eight-digit day, then "d", then
                // Config_CodigoFonteDados, then .zip. The same name, without any folder, is used
                // on the server.
                String remotefile = MainMod.Config_Pais + Data + "d" + MainMod.Config_CodigoFonteDados + ".zip";

                try
                {
                    // A zip left over from an earlier run is deleted first. Any error during the
                    // delete is ignored.
                    if (File.Exists(filepathzip))
                    {
                        File.Delete(filepathzip);
                    }
                }
                catch (Exception)
                {
                }

                C1.C1Zip.C1ZipFile zip = new C1.C1Zip.C1ZipFile(filepathzip);
                // The password is set before the four entries are added.
                zip.Password = MainMod.ZIP_Password;
                zip.Entries.Add(filepathp);
                zip.Entries.Add(filepaths);
                zip.Entries.Add(filepathv);
                zip.Entries.Add(filepathvn4);



                zip.Close();

                // The SFTP server, port and login come from MainMod settings and not from the
                // Empresa FTP fields loaded in CarregaListaEmpresas.
                SftpClient sftp = new SftpClient(MainMod.FTP_Address, MainMod.FTP_Port, MainMod.FTP_Login,MainMod.FTP_Pass);
                // Only a server whose host key has the fingerprint in FTP_HostKey (SHA256:..., as
                // ssh-keygen -l shows it) is trusted; with any other, Connect fails.
                sftp.HostKeyReceived += delegate(object s, Renci.SshNet.Common.HostKeyEventArgs chave)
                {
                    chave.CanTrust = ("SHA256:" + chave.FingerPrintSHA256) == MainMod.FTP_HostKey;
                };
                try
                {
                    if (!sftp.IsConnected)
                    {
                        sftp.Connect();
                    }

                    if (sftp.IsConnected)
                    {
                        try
                        {
                            using (var fs2 = new FileStream(filepathzip, FileMode.Open))
                            {
                                sftp.BufferSize = 4 * 1024; // bypass Payload error large files
                                // Only the file name is given, so the file goes to the SFTP
                                // session's starting directory.
                                sftp.UploadFile(fs2, Path.GetFileName(remotefile));
                            }
                        }
                        catch (Exception er)
                        {
                            // An upload failure is logged and makes the result false. The method
                            // still disconnects, closes the database connection and writes the
                            // audit row below.
                            MainMod.LogEvent(string.Format("CriaFicheiros:{0}", er.Message), EventLogEntryType.Error);
                            vret = false;
                        }
                    }

                    sftp.Disconnect();

                }
                finally
                {
                    sftp.Dispose();
                }
                
                conn.Close();
                conn.Dispose();
            
                // The audit row is written whenever execution reaches this point, including after
                // a failed upload.
                RegistaLog(string.Format("Envio de Dados ({0})",remotefile));
            }
            catch (Exception ex)
            {
                MainMod.LogEvent(string.Format("CriaFicheiros:{0}", ex.Message), EventLogEntryType.Error);
                vret = false;
            }
            return vret;

        }

        /// <summary>
        /// Rebuilds IMSXPORT_TransaProdutos. It empties the table, then inserts one row for each
        /// product that has a matching supplier in Fornece and passes every active filter. A filter
        /// is active when IMSXport_Produtos has at least one row for its Patamar, and its inner
        /// join keeps only products whose column equals one of that Patamar's Conteudo values. For
        /// example, two Familia rows for A and B keep products of family A or B, and no Situacao
        /// rows leave situation unfiltered.
        /// </summary>
        private bool ProcessaProdutos()
        {
            bool vret = true;
            try
            {
                StringBuilder sql = new StringBuilder();

                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = MainMod.ConnStrDBSQL();
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                comm.CommandText = "delete from IMSXPORT_TransaProdutos";
                comm.ExecuteNonQuery();

                comm.CommandText = "select count(numregisto) from IMSXport_Produtos where Patamar='Grupo'";
                int xgrupo = MainMod.drint(comm.ExecuteScalar());

                comm.CommandText = "select count(numregisto) from IMSXport_Produtos where Patamar='Familia'";
                int xfamilia = MainMod.drint(comm.ExecuteScalar());

                comm.CommandText = "select count(numregisto) from IMSXport_Produtos where Patamar='SubFamilia'";
                int xsubfamilia = MainMod.drint(comm.ExecuteScalar());

                comm.CommandText = "select count(numregisto) from IMSXport_Produtos where Patamar='VendedorHabitual'";
                int xvendedorhabitual = MainMod.drint(comm.ExecuteScalar());

                comm.CommandText = "select count(numregisto) from IMSXport_Produtos where Patamar='Situacao'";
                int xsituacao = MainMod.drint(comm.ExecuteScalar());

                comm.CommandText = "select count(numregisto) from IMSXport_Produtos where Patamar='ForneceExterno'";
                int xfornece = MainMod.drint(comm.ExecuteScalar());

                comm.CommandText = "select count(numregisto) from IMSXport_Produtos where Patamar='Medic'";
                // The counts decide which joins are added. A Patamar with no rows adds no join, so
                // it does not exclude every product.
                int xmedic = MainMod.drint(comm.ExecuteScalar());

                // Columns with no source are filled with empty strings, so every row keeps the
                // fixed 15-field layout that CriaFicheiros writes.
                sql.Append("Insert into IMSXPORT_TransaProdutos (C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14,C15)  ");
                sql.Append("(select   ");
                // The subquery must return a single value, so IMSXPORT_Config is expected to hold
                // one row. More rows make the insert fail.
                sql.Append("C1=(Select CodigoFonteDados from IMSXPORT_Config) ");
                sql.Append(",C2='' ");
                sql.Append(",C3='' ");
                sql.Append(",C4=Produtos.Codigo ");
                sql.Append(",C5=Produtos.Descricao ");
                sql.Append(",C6='' ");
                sql.Append(",C7='' ");
                sql.Append(",C8=Fornece.Descricao");
                sql.Append(",C9=''");
                sql.Append(",C10=''");
                sql.Append(",C11=''");
                sql.Append(",C12=''");
                sql.Append(",C13=''");
                sql.Append(",C14=''");
                // datasys formatted with style 120 starts as yyyy-mm-dd. Taking positions 1–4, 6–7
                // and 9–10 gives yyyymmdd as eight digits.
                sql.Append(",C15=Substring(convert(varchar (10),Produtos.datasys,120),1,4) + Substring(convert(varchar (10),Produtos.datasys,120),6,2) + Substring(convert(varchar (10),Produtos.datasys,120),9,2)");
                sql.Append("    from produtos ");
                sql.Append("    inner join Fornece on Fornece.Codigo=Produtos.ForneceExterno");
                // A Conteudo value listed twice for the same Patamar matches twice, so the product
                // is inserted twice.
                if (xgrupo > 0) sql.Append("    inner Join IMSXport_Produtos as IMSXport_Grupo on IMSXport_Grupo.Patamar='Grupo' and IMSXport_Grupo.Conteudo=Produtos.Grupo");
                if (xfamilia > 0) sql.Append("    inner Join IMSXport_Produtos as IMSXport_Familia on IMSXport_Familia.Patamar='Familia' and IMSXport_Familia.Conteudo=Produtos.Familia");
                if (xsubfamilia > 0) sql.Append("    inner Join IMSXport_Produtos as IMSXport_SubFamilia on IMSXport_SubFamilia.Patamar='SubFamilia' and IMSXport_SubFamilia.Conteudo=Produtos.SubFamilia");
                if (xvendedorhabitual > 0) sql.Append("    inner Join IMSXport_Produtos as IMSXport_Vendedor on IMSXport_Vendedor.Patamar='VendedorHabitual' and IMSXport_Vendedor.Conteudo=Produtos.VendedorHabitual");
                if (xsituacao > 0) sql.Append("   inner Join IMSXport_Produtos as IMSXport_Situacao on IMSXport_Situacao.Patamar='Situacao' and IMSXport_Situacao.Conteudo=Produtos.Situacao");
                if (xfornece > 0) sql.Append("   inner Join IMSXport_Produtos as IMSXport_ForneceExterno on IMSXport_ForneceExterno.Patamar='ForneceExterno' and IMSXport_ForneceExterno.Conteudo=Produtos.ForneceExterno");
                if (xmedic > 0) sql.Append("\tinner Join IMSXport_Produtos as IMSXport_Medic on IMSXport_Medic.Patamar='Medic' and IMSXport_Medic.Conteudo=Produtos.Medic ");
                sql.Append("    ) ");

                comm.CommandText = sql.ToString();
                comm.ExecuteNonQuery();

                conn.Close();
                conn.Dispose();
            }
            catch (Exception ex)
            {
                MainMod.LogEvent(string.Format("ProcessaProdutos:{0}", ex.Message), EventLogEntryType.Error);
                vret = false;
            }

            return vret;
        }

        /// <summary>
        /// Rebuilds IMSXPORT_TransaClientes the same way ProcessaProdutos builds its table, with
        /// five filter categories on client columns and no supplier join, and then cleans the
        /// postal code column. On any error it logs, returns false and leaves the table as far as
        /// it got.
        /// </summary>
        private bool ProcessaClientes()
        {
            bool vret = true;
            try
            {
                StringBuilder sql = new StringBuilder();

                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = MainMod.ConnStrDBSQL();
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                comm.CommandText = "delete from IMSXPORT_TransaClientes";
                comm.ExecuteNonQuery();

                comm.CommandText = "select count(numregisto) from IMSXport_Clientes where Patamar='Grupo'";
                int xgrupo = MainMod.drint(comm.ExecuteScalar());

                comm.CommandText = "select count(numregisto) from IMSXport_Clientes where Patamar='Familia'";
                int xfamilia = MainMod.drint(comm.ExecuteScalar());

                comm.CommandText = "select count(numregisto) from IMSXport_Clientes where Patamar='SubFamilia'";
                int xsubfamilia = MainMod.drint(comm.ExecuteScalar());

                comm.CommandText = "select count(numregisto) from IMSXport_Clientes where Patamar='Vendedor'";
                int xvendedor = MainMod.drint(comm.ExecuteScalar());

                comm.CommandText = "select count(numregisto) from IMSXport_Clientes where Patamar='Situacao'";
                int xsituacao = MainMod.drint(comm.ExecuteScalar());

                // Empty-string columns keep the fixed 29-field layout that CriaFicheiros writes
                // for clients.
                sql.Append("Insert into IMSXPORT_TransaClientes (C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14,C15,C16,C17,C18,C19,C20,C21,C22,C23,C24,C25,C26,C27,C28,C29)   ");
                sql.Append("\t(select    ");
                sql.Append("\t C1=(Select CodigoFonteDados from IMSXPORT_Config) ");
                sql.Append("\t,C2=Clientes.Codigo ");
                sql.Append("\t,C3='' ");
                sql.Append("\t,C4='' ");
                sql.Append("\t,C5='' ");
                sql.Append("\t,C6='' ");
                sql.Append("\t,C7=Clientes.Descricao ");
                sql.Append("\t,C8='' ");
                sql.Append("\t,C9=Clientes.Morada ");
                sql.Append("\t,C10=Clientes.Local ");
                sql.Append("\t,C11=Clientes.Policia ");
                sql.Append("\t,C12='' ");
                sql.Append("\t,C13=Clientes.CodPost ");
                // Top 1 keeps the subquery to a single value even when several TabPostal rows
                // share a code. A code with no match gives NULL.
                sql.Append("\t,C14=(Select Top 1 TabPostal.Descricao from TabPostal Where TabPostal.Codigo=Clientes.CodPost) ");
                sql.Append("\t,C15='' ");
                sql.Append("\t,C16='' ");
                sql.Append("\t,C17=Clientes.Telefone ");
                sql.Append("\t,C18='' ");
                sql.Append("\t,C19='' ");
                sql.Append("\t,C20=Clientes.Fax ");
                sql.Append("\t,C21=Clientes.Email ");
                sql.Append("\t,C22='' ");
                sql.Append("\t,C23='' ");
                sql.Append("\t,C24='' ");
                sql.Append("\t,C25='' ");
                sql.Append("\t,C26=Clientes.Contribuinte ");
                sql.Append("\t,C27='' ");
                // DataCriacao is sliced as text at positions 1–4, 6–7 and 9–10, so it must be
                // stored in a yyyy-mm-dd layout for the result to be yyyymmdd.
                sql.Append("\t,C28=Substring(Clientes.DataCriacao,1,4) + Substring(Clientes.DataCriacao,6,2)  + Substring(Clientes.DataCriacao,9,2)  ");
                sql.Append("\t,C29=Substring(convert(varchar (10),Clientes.datasys,120),1,4) + Substring(convert(varchar (10),Clientes.datasys,120),6,2) + Substring(convert(varchar (10),Clientes.datasys,120),9,2) ");
                sql.Append("\tfrom Clientes  ");
                if(xgrupo>0) sql.Append("\tinner Join IMSXport_Clientes as IMSXport_Grupo on IMSXport_Grupo.Patamar='Grupo' and IMSXport_Grupo.Conteudo=Clientes.Grupo ");
                if(xfamilia>0) sql.Append("\tinner Join IMSXport_Clientes as IMSXport_Familia on IMSXport_Familia.Patamar='Familia' and IMSXport_Familia.Conteudo=Clientes.Familia ");
                if(xsubfamilia>0) sql.Append("\tinner Join IMSXport_Clientes as IMSXport_SubFamilia on IMSXport_SubFamilia.Patamar='SubFamilia' and IMSXport_SubFamilia.Conteudo=Clientes.SubFamilia ");
                if(xsituacao>0) sql.Append("\tinner Join IMSXport_Clientes as IMSXport_Situacao on IMSXport_Situacao.Patamar='Situacao' and IMSXport_Situacao.Conteudo=Clientes.Situacao ");
                if(xvendedor>0) sql.Append("\tinner Join IMSXport_Clientes as IMSXport_Vendedor on IMSXport_Vendedor.Patamar='Vendedor' and IMSXport_Vendedor.Conteudo=Clientes.Vendedor ");
                sql.Append("\t) ");


                comm.CommandText = sql.ToString();
                comm.ExecuteNonQuery();

                // Vai buscar os codigos postais e adiciona como texto por causa do numerico.
                SqlConnection conn2 = new SqlConnection();
                // Rows are read through conn2 while the updates run on conn, because a connection
                // without MARS cannot run another command while its data reader is open.
                conn2.ConnectionString = MainMod.ConnStrDBSQL();
                conn2.Open();

                comm.Connection = conn2;
                comm.CommandText = "Select numregisto,c13 from IMSXPORT_TransaClientes ";
                SqlDataReader dr = comm.ExecuteReader();
                while (dr.Read())
                {
                    String txt=dr["c13"].ToString();
                    // Hyphens and spaces are removed and the result is cut to seven characters.
                    // For example, 1000-100 becomes 1000100, and "1000 - 1001" becomes 10001001,
                    // which is then cut to 1000100.
                    txt = txt.Replace("-", "");txt = txt.Replace(" ","");
                    if(txt.Length>7) {
                        txt=txt.Substring(0,7);
                    }
                    sql = new StringBuilder();
                    sql.Append("UPDATE IMSXPORT_TransaClientes set c13=@c13 where numregisto=@numregisto ");
                    // One command is reused for every row, so its parameters are cleared before
                    // the two new ones are added.
                    comm.Parameters.Clear();
                    comm.CommandText = sql.ToString();
                    comm.Parameters.Add("@c13", System.Data.SqlDbType.VarChar, 10).Value = txt;
                    comm.Parameters.Add("@numregisto", System.Data.SqlDbType.Int).Value = dr["numregisto"];
                    comm.Connection = conn;
                    comm.ExecuteNonQuery();
                }

                dr.Close();
                conn2.Close();
                conn2.Dispose();

                conn.Close();
                conn.Dispose();
            }
            catch (Exception ex)
            {
                MainMod.LogEvent(string.Format("ProcessaClientes:{0}", ex.Message), EventLogEntryType.Error);
                vret = false;
            }

            return vret;
        }

        /// <summary>
        /// Fills IMSXPORT_TransaMovproduto with day pdata's movements for products and clients
        /// already in the work tables, then stores them as sent. When comparacao is false, rows go
        /// to IMSXPORT_MovProdutoEnviado, and except on the first day of a quarter the product and
        /// client work tables are trimmed. When it is true, rows go to IMSXPORT_MovProdutoEnviadoN4
        /// and nothing is trimmed. It must run after ProcessaProdutos and ProcessaClientes, because
        /// it joins their tables.
        /// </summary>
        private bool ProcessaMovProduto(string pdata,string pdatacompara,bool comparacao)
        {

            bool vret = true;
            try
            {
                // Comparação só requer regravar N-4 e adicionar se faltarem registos
                // Para evitar acrescentar registos em que o n-4 ainda não exista, testa naquela data 

                StringBuilder sql = new StringBuilder();

                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = MainMod.ConnStrDBSQL();
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                comm.CommandText = "delete from IMSXPORT_TransaMovproduto";
                comm.ExecuteNonQuery();


                // Vendedor and Armazem rows act as optional filters, as in ProcessaProdutos. Tipo
                // rows are always joined, so a movement type with no Tipo row is never exported,
                // and its Transaccao value fills C8.
                comm.CommandText = "select count(numregisto) from IMSXport_MovProduto where Patamar='Vendedor'";
                int xvendedor = MainMod.drint(comm.ExecuteScalar());

                comm.CommandText = "select count(numregisto) from IMSXport_MovProduto where Patamar='Armazem'";
                int xarmazem = MainMod.drint(comm.ExecuteScalar());

                // Optional time bounds. A missing row, a NULL value or an error leaves the text
                // empty, and then no bound is added.
                comm.CommandText = "select isnull(conteudo,'') from IMSXport_MovProduto where Patamar='Hora>='";
                String hh1 = "";
                try
                {
                    hh1 = comm.ExecuteScalar().ToString();
                }catch{
                }
                comm.CommandText = "select isnull(conteudo,'') from IMSXport_MovProduto where Patamar='Hora<='";
                String hh2 = "";
                try
                {
                    hh2 = comm.ExecuteScalar().ToString();
                }
                catch
                {
                }

                // These parameters stay on comm and are reused by the later DELETE and INSERT
                // statements that refer to @data and @datacompara.
                comm.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = pdata;
                comm.Parameters.Add("@datacompara", SqlDbType.VarChar, 10).Value = pdatacompara;

                // Data is the column that later steps filter on: the percentage update, the copy
                // to the sent tables and CriaFicheiros all select by it.
                sql.Append("Insert into IMSXPORT_TransaMovproduto (Data,Identifica,Tipo,C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14)   ");
                sql.Append("\t(Select  ");
                sql.Append("\t Data=Movproduto.data");//para poder ordenar na recepçao
                sql.Append("\t,identifica=Movproduto.identifica");//para poder ordenar na recepçao
                sql.Append("\t,tipo=Movproduto.tipo");
                sql.Append("\t,C1=(Select CodigoFonteDados from IMSXPORT_Config) ");
                sql.Append("\t,C2='' ");
                sql.Append("\t,C3='' ");
                sql.Append("\t,C4=MovProduto.Terceiro ");
                sql.Append("\t,C5='' ");
                sql.Append("\t,C6='' ");
                sql.Append("\t,C7=MovProduto.Codigo ");
                sql.Append("\t,C8=IMSXport_Tipo.Transaccao ");
                // A NULL Bonus counts as 0, so C9 is 1 for a line with no bonus and Bonus + 1
                // otherwise.
                sql.Append("\t,C9=IsNull(MovProduto.Bonus,0) + 1 ");
                sql.Append("\t,C10='' ");
                sql.Append("\t,C11=MovProduto.QuantNormal ");
                sql.Append("\t,C12='' ");
                sql.Append("\t,C13='' ");
                sql.Append("\t,C14=Substring(MovProduto.Data,1,4) + Substring(MovProduto.Data,6,2)  + Substring(MovProduto.Data,9,2)  ");
                sql.Append("\tfrom  MovProduto ");
                sql.Append("\tInner join IMSXPORT_TransaProdutos on IMSXPORT_TransaProdutos.C4=MovProduto.Codigo ");
                sql.Append("\tInner join IMSXPORT_TransaClientes on (IMSXPORT_TransaClientes.C2=MovProduto.Terceiro and MovProduto.CliFor='C') ");

                if(xvendedor>0) sql.Append("\tinner Join IMSXport_MovProduto as IMSXport_Vendedor on (IMSXport_Vendedor.Patamar='Vendedor' and IMSXport_Vendedor.Conteudo=MovProduto.Vendedor) ");
                if(xarmazem>0) sql.Append("\tinner Join IMSXport_MovProduto as IMSXport_Armazem on (IMSXport_Armazem.Patamar='Armazem' and IMSXport_Armazem.Conteudo=MovProduto.Armazem) ");

                sql.Append("\tinner Join IMSXport_MovProduto as IMSXport_Tipo on (IMSXport_Tipo.Patamar='Tipo' and IMSXport_Tipo.Conteudo=MovProduto.Tipo) ");
                // Only customer movements (CliFor 'C') from applications FC or ST that change
                // stock (S+ or S-) on that day are taken.
                sql.Append("\tWhere MovProduto.Data=@data and (Movproduto.Aplic='FC' or Movproduto.Aplic='ST') and (MovProduto.AfectaStk='S+' or MovProduto.AfectaStk='S-')  ");
                if (hh1.Trim().Length > 0)
                {
                    // Hora bounds are compared as text, so both sides must use the same
                    // zero-padded layout.
                    sql.Append("\tand MovProduto.Hora >=@hora1");
                    comm.Parameters.Add("@hora1", SqlDbType.VarChar).Value = hh1;
                }
                if (hh2.Trim().Length > 0)
                {
                    sql.Append("\tand MovProduto.Hora <=@hora2");
                    comm.Parameters.Add("@hora2", SqlDbType.VarChar).Value = hh2;
                }

                sql.Append("\t) ");

                comm.CommandText = sql.ToString();
                comm.ExecuteNonQuery();

                if (!comparacao)
                {
                    bool istrim = false;
                    // pdata.Substring(5) is the MM-dd part. 01-01, 04-01, 07-01 and 10-01 are the
                    // first days of the quarters, and on those days the full filtered product and
                    // client lists are kept.
                    if (pdata.Substring(5) == "01-01")
                    {
                        istrim = true;
                    }
                    if (pdata.Substring(5) == "04-01")
                    {
                        istrim = true;
                    }
                    if (pdata.Substring(5) == "07-01")
                    {
                        istrim = true;
                    }
                    if (pdata.Substring(5) == "10-01")
                    {
                        istrim = true;
                    }


                    if (!istrim)
                    {
                        sql = new StringBuilder();
                        // Removes products with no movement on pdata and no stored comparison
                        // movement on pdatacompara. Because of the two left joins and both IS NULL
                        // tests, a product stays if either side has it.
                        sql.Append("Delete  IMSXPORT_TransaProdutos from IMSXPORT_TransaProdutos ");
                        sql.Append("left outer join IMSXPORT_TransaMovProduto on IMSXPORT_TransaMovProduto.C7=IMSXPORT_TransaProdutos.C4 ");
                        sql.Append("left outer join IMSXPORT_MovProdutoEnviadoN4 on IMSXPORT_MovProdutoEnviadoN4.C7=IMSXPORT_TransaProdutos.C4 and IMSXPORT_MovProdutoEnviadoN4.data=@datacompara ");
                        sql.Append("Where  IMSXPORT_TransaMovProduto.C7 is null and IMSXPORT_MovProdutoEnviadoN4.C7 is null ");
                        comm.CommandText = sql.ToString();
                        comm.ExecuteNonQuery();

                        sql = new StringBuilder();
                        sql.Append("Delete  IMSXPORT_TransaClientes from IMSXPORT_TransaClientes ");
                        sql.Append("left outer join IMSXPORT_TransaMovProduto on IMSXPORT_TransaMovProduto.C4=IMSXPORT_TransaClientes.C2 ");
                        sql.Append("left outer join IMSXPORT_MovProdutoEnviadoN4 on IMSXPORT_MovProdutoEnviadoN4.C4=IMSXPORT_TransaClientes.C2 and IMSXPORT_MovProdutoEnviadoN4.data=@datacompara ");
                        sql.Append("Where  IMSXPORT_TransaMovProduto.C4 is null and IMSXPORT_MovProdutoEnviadoN4.C4 is null ");
                        comm.CommandText = sql.ToString();
                        comm.ExecuteNonQuery();
                    }

                    // ProcessaPerc2 changes C11 in the work table before the copy below, so the
                    // stored and exported quantities are the adjusted ones. An exception there
                    // reaches this method's catch.
                    vret = ProcessaPercs(pdata);
                    vret = ProcessaPerc2(pdata);

                    sql = new StringBuilder();
                    // The day's sent rows are replaced, so running a day again does not duplicate
                    // them. Only rows whose quantity C11 is above zero are copied.
                    sql.Append("Delete from IMSXPORT_MovprodutoEnviado where  IMSXPORT_MovprodutoEnviado.Data=@data ");
                    comm.CommandText = sql.ToString();
                    comm.ExecuteNonQuery();

                    sql = new StringBuilder();
                    sql.Append("Insert into IMSXPORT_MovProdutoEnviado (Data,Identifica,C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14)  ");
                    //C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14
                    sql.Append("\t(Select Data,Identifica,C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14 from IMSXPORT_TransaMovProduto Where IMSXPORT_TransaMovProduto.Data=@data and IMSXPORT_TransaMovProduto.C11>0 ) ");
                    comm.CommandText = sql.ToString();
                    comm.ExecuteNonQuery();

                }
                else
                {
                    vret = ProcessaPercs(pdata);
                    vret = ProcessaPerc2(pdata);

                    sql = new StringBuilder();
                    // Same replace-then-insert of the day's rows, into the comparison table.
                    // Quantities of zero or less are dropped here too.
                    sql.Append("Delete from IMSXPORT_MovprodutoEnviadoN4 where  IMSXPORT_MovprodutoEnviadoN4.Data=@data ");
                    comm.CommandText = sql.ToString();
                    comm.ExecuteNonQuery();

                    SqlConnection conn2 = new SqlConnection();
                    conn2.ConnectionString = MainMod.ConnStrDBSQL();
                    conn2.Open();

                    comm.Connection = conn2;
                    sql = new StringBuilder();
                    sql.Append("Insert into IMSXPORT_MovProdutoEnviadoN4 (Data,Identifica,C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14)  ");
                    //C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14
                    sql.Append("\t(Select Data,Identifica,C1,C2,C3,C4,C5,C6,C7,C8,C9,C10,C11,C12,C13,C14 from IMSXPORT_TransaMovProduto Where IMSXPORT_TransaMovProduto.Data=@data and IMSXPORT_TransaMovProduto.C11>0 ) ");
                    comm.CommandText = sql.ToString();
                    comm.ExecuteNonQuery();

                    conn2.Close();
                    conn2.Dispose();
                }

                conn.Close();
                conn.Dispose();
            }
            catch (Exception ex)
            {
                MainMod.LogEvent(string.Format("ProcessaMovProduto:{0}", ex.Message), EventLogEntryType.Error);
                vret = false;
            }

            return vret;
        }

        /// <summary>
        /// Raises each C11 quantity of day data in IMSXPort_TransaMovProduto by the Percentagem
        /// setting. The result is rounded to CasasDec decimals in the Arredonda mode: normal is 1,
        /// defeito is 2, excesso is 3, and any other text keeps 1. A zero or unread percentage
        /// leaves the rows unchanged. It always returns true, and connection or update errors are
        /// thrown to the caller.
        /// </summary>
        private bool ProcessaPerc2(string data)
        {
            //OBtem a Percentagem de Aumento.
            bool vret = true;
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrDBSQL();
            conn.Open();

            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;

            comm.CommandText = "select isnull(conteudo,'') from IMSXport_MovProduto where Patamar='Percentagem'";
            Double perc = 0;
            try{
                String tperc = comm.ExecuteScalar().ToString();
                perc = MainMod.SQLToCurr(tperc);
            }catch{
                }

            //Verificar número de casas decimais
            comm.CommandText = "select isnull(conteudo,'') from IMSXport_MovProduto where Patamar='CasasDec'";
            // If CasasDec cannot be read, the value stays at 0 decimal places.
            int ncasas = 0;
            try
            {
                ncasas = MainMod.drint(comm.ExecuteScalar().ToString());
            }
            catch
            {
            }

            //Faz o Arredondamento
            comm.CommandText = "select isnull(conteudo,'') from IMSXport_MovProduto where Patamar='Arredonda'";
            String arred = "";
            int modo = 1;
            try
            {
                arred = comm.ExecuteScalar().ToString();
                if (arred.ToLower() == "normal")
                {
                    modo = 1;
                }
                else if (arred.ToLower() == "excesso")
                {
                    modo = 3;
                }
                else if (arred.ToLower() == "defeito")
                {
                    modo = 2;
                }
            }
            catch
            { 
        
            }

            if (perc == 0)
            {
                conn.Close();
                conn.Dispose();
                return vret;
            }

            //Sleciona os Registos a Atualizar
            comm.CommandText = " Select numregisto,C11 from IMSXPort_TransaMovProduto Where data=@data ";
            comm.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = data;
            SqlDataReader dr = comm.ExecuteReader();

            // Updates go through conn2 because conn is busy with the open reader.
            SqlConnection conn2 = new SqlConnection();
            conn2.ConnectionString = MainMod.ConnStrDBSQL();
            conn2.Open();

            while (dr.Read())
            {
                int num = MainMod.drint(dr["numregisto"]);
                double q = MainMod.drdouble(dr["c11"]);

                // For example, q = 10 and perc = 15 give n = 1.5, which makes 11.5 before
                // rounding.
                double n = q * (perc / 100);

                double vn = MainMod.ArredondaVal(q + n, ncasas, modo);
                // A negative result is not written back, and that row keeps its original quantity.
                if (vn >= 0)
                {
                    SqlCommand c2 = new SqlCommand();
                    c2.Connection = conn2;
                    c2.CommandText = "update IMSXPort_TransaMovProduto set c11=@c11 where numregisto=@numregisto";
                    c2.Parameters.Add("@c11", SqlDbType.Money).Value = vn;
                    c2.Parameters.Add("@numregisto", SqlDbType.Int).Value = num;
                    c2.ExecuteNonQuery();
                }
            }

            dr.Close();
            dr.Dispose();

            conn.Close();
            conn.Dispose();

            conn2.Close();
            conn2.Dispose();

            return vret;
        }

        private bool ProcessaPercs(String Data)
        {
            return true;
        }

        /// <summary>
        /// Rewrites each internal code to its national code in the product work table and in both
        /// sent tables. The three updates for one mapping commit together. An error stops the loop
        /// and rolls back that mapping, and earlier mappings stay committed. The sent tables keep
        /// the converted codes for later runs.
        /// </summary>
        private bool ConverteEquivalencias()
        {
            bool vret = true;
            SqlConnection conn = new SqlConnection();
            try
            {
                conn.ConnectionString = MainMod.ConnStrDBSQL();
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;

                SqlDataAdapter ad = new SqlDataAdapter(comm);
                
                // The whole mapping table is read into memory first, so no reader stays open on
                // conn while the per-mapping transactions run on it.
                comm.CommandText = "Select * from IMSXPort_Equivalencias";
                DataTable dt = new DataTable();
                ad.Fill(dt);

                foreach (DataRow row in dt.Rows)
                {
                    String codint = row["CodigoInterno"].ToString();
                    String codnac = row["CodigoNacional"].ToString();

                    // While a local transaction is pending, every command on this connection must
                    // carry it in Transaction. That is why each of the three commands sets it.
                    SqlTransaction trans = conn.BeginTransaction();
                    
                    SqlCommand cmd = new SqlCommand();
                    cmd.Transaction = trans;
                    cmd.Connection = conn;
                    // Product codes are held in C4 of the product work table and in C7 of both
                    // sent tables.
                    cmd.CommandText = "UPDATE IMSXPort_TransaProdutos Set C4=@Cod_Nacional Where C4=@Cod_Interno";
                    cmd.Parameters.Add("@Cod_Interno", System.Data.SqlDbType.VarChar, 15).Value = codint;
                    cmd.Parameters.Add("@Cod_Nacional", System.Data.SqlDbType.VarChar, 15).Value = codnac;
                    cmd.ExecuteNonQuery();

                    SqlCommand cmd2 = new SqlCommand();
                    cmd2.Connection = conn;
                    cmd2.Transaction = trans;
                    cmd2.CommandText = "UPDATE IMSXPort_MovProdutoEnviado Set C7=@Cod_Nacional Where C7=@Cod_Interno";
                    cmd2.Parameters.Add("@Cod_Interno", System.Data.SqlDbType.VarChar, 15).Value = codint;
                    cmd2.Parameters.Add("@Cod_Nacional", System.Data.SqlDbType.VarChar, 15).Value = codnac;
                    cmd2.ExecuteNonQuery();

                    SqlCommand cmd3 = new SqlCommand();
                    cmd3.Connection = conn;
                    cmd3.Transaction = trans;
                    cmd3.CommandText = "UPDATE IMSXPort_MovProdutoEnviadoN4 Set C7=@Cod_Nacional Where C7=@Cod_Interno";
                    cmd3.Parameters.Add("@Cod_Interno", System.Data.SqlDbType.VarChar, 15).Value = codint;
                    cmd3.Parameters.Add("@Cod_Nacional", System.Data.SqlDbType.VarChar, 15).Value = codnac;
                    cmd3.ExecuteNonQuery();
                    
                    trans.Commit();

                }

                dt.Dispose();

                ad.Dispose();

                conn.Close();
                conn.Dispose();

            }
            catch (Exception ex)
            {
                vret = false;
                MainMod.LogEvent(string.Format("ConverteEquivalencias:{0}", ex.Message), EventLogEntryType.Error);
                // Closing rolls back the transaction of the mapping that failed.
                conn.Close();
                conn.Dispose();
            }

            return vret;
        }

    }
}
