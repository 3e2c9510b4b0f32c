using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using IMS_Srv;
using Renci.SshNet;
using SqlServerStandIn;
using Xunit;

namespace IMS_Srv.Tests
{
    /// <summary>
    /// Loads the shipped settings, starts the SQL Server stand-in on the port they name (a fresh
    /// data folder) and sends the event log to a folder the tests read. The SFTP server is the local
    /// sshd that scripts/sftpd.sh starts.
    /// </summary>
    public class Servidores
    {
        /// <summary>
        /// Static readonly, so it is computed once per test process; the new GUID in the name keeps
        /// each run away from the data and log files of earlier runs.
        /// </summary>
        public static readonly string Pasta = Path.Combine(Path.GetTempPath(), "ims-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string EventLog = Path.Combine(Pasta, "eventlog");

        public Servidores()
        {
            // Set before LoadConfigXML and before any service code writes a log entry, so Mono's
            // local event log writes its entries as files under EventLog, where
            // ServiceTests.EventLog reads them.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLog);
            MainMod.LoadConfigXML();
            new TdsServer(int.Parse(MainMod.SQLServer.Split(',')[1]), Path.Combine(Pasta, "sql")).Start();
        }
    }

    /// <summary>
    /// xUnit creates one Servidores for all tests marked [Collection("Servidores")] and runs those
    /// tests one after another, which matters because they all change static MainMod fields.
    /// </summary>
    [CollectionDefinition("Servidores")]
    public class ServidoresCollection : ICollectionFixture<Servidores>
    {
    }

    /// <summary>
    /// Company databases made for a test: the export tables from sql/IMSXPort.sql, the few ERP
    /// columns the service reads, and sales data.
    /// </summary>
    public static class Empresas
    {
        /// <summary>
        /// Sent as one multi-statement batch by a single Executa call in Nova. Dates such as Data
        /// and DataCriacao are stored as varchar text like 2026-12-09; datasys is a real datetime.
        /// </summary>
        const string TabelasERP =
            "CREATE TABLE ParamGeral (ContribuinteEmpresa varchar(9));" +
            "CREATE TABLE TabPostal (Codigo varchar(10), Descricao varchar(50));" +
            "CREATE TABLE Fornece (Codigo varchar(20), Descricao varchar(100));" +
            "CREATE TABLE Clientes (Codigo varchar(20), Descricao varchar(100), Morada varchar(100), Local varchar(50), Policia varchar(20), CodPost varchar(10), Telefone varchar(20), Fax varchar(20), Email varchar(50), Contribuinte varchar(9), DataCriacao varchar(10), datasys datetime, Grupo varchar(10), Familia varchar(10), SubFamilia varchar(10), Situacao varchar(10), Vendedor varchar(10));" +
            "CREATE TABLE Produtos (Codigo varchar(20), Descricao varchar(100), ForneceExterno varchar(20), datasys datetime, Grupo varchar(10), Familia varchar(10), SubFamilia varchar(10), VendedorHabitual varchar(10), Situacao varchar(10), Medic varchar(10));" +
            "CREATE TABLE MovProduto (Data varchar(10), Hora varchar(5), Identifica varchar(20), Tipo varchar(10), Terceiro varchar(20), Codigo varchar(20), Bonus int, QuantNormal money, CliFor varchar(1), Aplic varchar(2), AfectaStk varchar(2), Vendedor varchar(10), Armazem varchar(10));";

        /// <summary>
        /// A command on an open connection to db, with the values as @p0, @p1, ...
        /// </summary>
        static SqlCommand Comando(string db, string sql, object[] valores)
        {
            // The connection opens here and belongs to the caller: Executa and Coluna close it
            // through comm.Connection, because disposing a SqlCommand does not close its
            // connection.
            SqlConnection conn = new SqlConnection(MainMod.ConnStrSQL(db));
            conn.Open();
            SqlCommand comm = new SqlCommand(sql, conn);
            for (int i = 0; i < valores.Length; i++)
            {
                // Parameters are numbered by position, so valores[0] binds to @p0. AddWithValue
                // takes the SQL type from the .NET value, so the int quantity from Movimento is
                // sent as an int into a money column.
                comm.Parameters.AddWithValue("@p" + i, valores[i]);
            }
            return comm;
        }

        public static int Executa(string db, string sql, params object[] valores)
        {
            using (SqlCommand comm = Comando(db, sql, valores))
            {
                // Returns the row count the server reports, and closes the connection before the
                // command is disposed.
                int n = comm.ExecuteNonQuery();
                comm.Connection.Close();
                return n;
            }
        }

        /// <summary>
        /// The first column of every row.
        /// </summary>
        public static List<object> Coluna(string db, string sql, params object[] valores)
        {
            List<object> lista = new List<object>();
            using (SqlCommand comm = Comando(db, sql, valores))
            {
                // Keeps only column 0 of each row, as its raw value, so a SQL NULL comes back as
                // DBNull.Value; a query with no rows gives an empty list.
                SqlDataReader dr = comm.ExecuteReader();
                while (dr.Read())
                {
                    lista.Add(dr[0]);
                }
                dr.Close();
                comm.Connection.Close();
            }
            return lista;
        }

        /// <summary>
        /// Creates the company database with its export tables, ERP tables, tax number and one
        /// config row, and makes it the current company as tmrMain_Elapsed does.
        /// </summary>
        public static void Nova(string db, string contribuinte, string fonte)
        {
            // The name is concatenated into the SQL, not parameterised, so it must be a plain
            // identifier. Calling Nova twice with one name fails because the database already
            // exists.
            Executa("master", "CREATE DATABASE " + db);
            // The export schema script is read from the test output folder, so it must be copied
            // there by the build.
            Executa(db, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IMSXPort.sql")));
            Executa(db, TabelasERP);
            Executa(db, "insert into ParamGeral (ContribuinteEmpresa) values (@p0)", contribuinte);
            // DiasCompara -4 pairs export day 2026-12-09 with comparison day 2026-12-05.
            // DataControlo 2026-01-01 is the date that the request test puts a 2025 request
            // before. DataUltimaExportacao starts empty.
            Executa(db, "insert into IMSXPORT_Config (CodigoFonteDados,Pais,HoraIni,HoraFim,DiasCompara,DataControlo,DataUltimaExportacao) values (@p0,@p1,@p2,@p3,@p4,@p5,@p6)", fonte, "PT", "00:00", "23:59", -4, "2026-01-01", "");
            // Later Service1 calls work on this database until the next Nova. LoadConfig runs only
            // after the config row above exists.
            MainMod.SQLDatabase = db;
            MainMod.LoadConfig();
        }

        /// <summary>
        /// Two customers, three products (P3 has no supplier and is never exported) and movements
        /// on 2026-12-09 and on its comparison day 2026-12-05; the purchase (CliFor F) never counts.
        /// </summary>
        public static void Vendas(string db)
        {
            Executa(db, "insert into Fornece (Codigo,Descricao) values (@p0,@p1)", "F1", "Fornecedor Um");
            Executa(db, "insert into TabPostal (Codigo,Descricao) values (@p0,@p1)", "1000-001", "Lisboa");
            Executa(db, "insert into Clientes (Codigo,Descricao,Morada,Local,Policia,CodPost,Telefone,Fax,Email,Contribuinte,DataCriacao,datasys,Grupo) values (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12)", "C1", "Farmacia Um", "Rua A", "Lisboa", "1", "1000-001", "210000001", "210000002", "a@x.pt", "500000001", "2020-05-06", "2026-11-30 09:00:00", "A");
            Executa(db, "insert into Clientes (Codigo,Descricao,Morada,Local,Policia,CodPost,Telefone,Fax,Email,Contribuinte,DataCriacao,datasys,Grupo) values (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12)", "C2", "Farmacia Dois", "Rua B", "Porto", "2", "4000 002", "220000001", "", "", "500000002", "2021-01-02", "2026-11-30 09:00:00", "B");
            Executa(db, "insert into Produtos (Codigo,Descricao,ForneceExterno,datasys,Grupo) values (@p0,@p1,@p2,@p3,@p4)", "P1", "Produto Um", "F1", "2026-12-01 10:00:00", "G1");
            Executa(db, "insert into Produtos (Codigo,Descricao,ForneceExterno,datasys,Grupo) values (@p0,@p1,@p2,@p3,@p4)", "P2", "Produto Dois", "F1", "2026-12-01 10:00:00", "G2");
            Executa(db, "insert into Produtos (Codigo,Descricao,ForneceExterno,datasys,Grupo) values (@p0,@p1,@p2,@p3,@p4)", "P3", "Produto Tres", "F9", "2026-12-01 10:00:00", "G1");
            // A Tipo level row with content FT, the type that Movimento writes on every movement
            // row.
            Executa(db, "insert into IMSXport_MovProduto (Patamar,Conteudo,Transaccao) values (@p0,@p1,@p2)", "Tipo", "FT", "1");
            Movimento(db, "2026-12-09", "10:00", "C1", "P1", 10, "C", "A1");
            // The 18:00 hour matters in the filter test: with warehouse A1 and the 12:00–18:30
            // window, this is the only sale left.
            Movimento(db, "2026-12-09", "18:00", "C2", "P2", 4, "C", "A1");
            Movimento(db, "2026-12-09", "19:00", "C1", "P1", 2, "C", "A2");
            Movimento(db, "2026-12-09", "11:00", "C1", "P2", 7, "F", "A1");
            Movimento(db, "2026-12-05", "10:00", "C1", "P2", 3, "C", "A1");
        }

        public static void Movimento(string db, string data, string hora, string cliente, string produto, int quantidade, string clifor, string armazem)
        {
            // Every row shares document FT 1, type FT, Aplic FC, AfectaStk S-, seller V1 and bonus
            // 0. Only date, hour, third party, product, quantity, CliFor and warehouse vary.
            Executa(db, "insert into MovProduto (Data,Hora,Identifica,Tipo,Terceiro,Codigo,Bonus,QuantNormal,CliFor,Aplic,AfectaStk,Vendedor,Armazem) values (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12)", data, hora, "FT 1", "FT", cliente, produto, 0, quantidade, clifor, "FC", "S-", "V1", armazem);
        }

        public static object Chama(Service1 servico, string metodo, params object[] args)
        {
            // Finds a private instance method by name. An unknown name gives null and then a
            // NullReferenceException, an overloaded name gives AmbiguousMatchException, and
            // exceptions thrown inside the method arrive wrapped in TargetInvocationException.
            return typeof(Service1).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(servico, args);
        }

        public static SftpClient Sftp()
        {
            // Reads MainMod's address, port, login and password as they are at the call, so a test
            // that changes FTP_Pass must restore it before using this.
            SftpClient sftp = new SftpClient(MainMod.FTP_Address, MainMod.FTP_Port, MainMod.FTP_Login, MainMod.FTP_Pass);
            sftp.Connect();
            return sftp;
        }

        public static void ApagaRemoto(string nome)
        {
            using (SftpClient sftp = Sftp())
            {
                // Removes a zip of the same name left by an earlier run, so the later Exists and
                // Zip checks see only this run's upload. A missing file is not an error.
                if (sftp.Exists(nome)) sftp.DeleteFile(nome);
            }
        }

        /// <summary>
        /// Downloads the zip from the SFTP server and opens it with ZIP_Password: file name to its
        /// text.
        /// </summary>
        public static Dictionary<string, string> Zip(string nome)
        {
            MemoryStream ms = new MemoryStream();
            using (SftpClient sftp = Sftp())
            {
                sftp.DownloadFile(nome, ms);
            }
            // Rewinds the stream that DownloadFile wrote to before ZipFile reads it.
            ms.Position = 0;
            Dictionary<string, string> ficheiros = new Dictionary<string, string>();
            ZipFile zip = new ZipFile(ms);
            // The password is set before any entry is read. The IsCrypted check then fails the
            // test for any entry stored without encryption.
            zip.Password = MainMod.ZIP_Password;
            foreach (ZipEntry e in zip)
            {
                Assert.True(e.IsCrypted);
                // Entry text is decoded with Encoding.Default and keyed by entry name, so a
                // repeated name keeps the last entry's text.
                ficheiros[e.Name] = new StreamReader(zip.GetInputStream(e), Encoding.Default).ReadToEnd();
            }
            return ficheiros;
        }
    }
}
