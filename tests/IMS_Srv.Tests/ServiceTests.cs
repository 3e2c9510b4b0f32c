using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IMS_Srv;
using Renci.SshNet;
using Xunit;
using static IMS_Srv.Tests.Empresas;

namespace IMS_Srv.Tests
{
    [Collection("Servidores")]
    public class ServiceTests
    {
        static string EventLog()
        {
            // Joins every file the local event log wrote under the folder, at any depth, so a test
            // can find a message without knowing its source or file. The log is shared by the
            // whole collection, so a match may come from an earlier test.
            return string.Join("\n", Directory.GetFiles(Servidores.EventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        static string[] Texto(string db, string sql)
        {
            // A NULL comes back as DBNull, whose ToString is the empty string.
            return Coluna(db, sql).Select(v => v.ToString()).ToArray();
        }

        /// <summary>
        /// The lines of a file, sorted, after checking that every line ends with CRLF.
        /// </summary>
        static string[] Linhas(string ficheiro)
        {
            // Only the end of the text is checked directly. A line ending in a bare LF stays
            // joined to the next line after the split and fails the comparison.
            Assert.EndsWith("\r\n", ficheiro);
            // The final CRLF is dropped before splitting so no empty last element appears:
            // "a\r\nb\r\n" gives ["a","b"]. Sorting makes the result independent of row order.
            return ficheiro.Substring(0, ficheiro.Length - 2).Split(new[] { "\r\n" }, StringSplitOptions.None).OrderBy(l => l).ToArray();
        }

        [Fact]
        public void OnStart_CarregaDefinicoesEAListagemRecusadaFicaNoEventLog()
        {
            // Clearing the address first shows that OnStart reloads the settings, because the
            // assertion expects the shipped address back.
            MainMod.FTP_Address = "";
            Service1 servico = new Service1();
            // The service arguments are wrapped in object[]. Otherwise the string[] would itself
            // become the params array and OnStart would get no arguments.
            Chama(servico, "OnStart", new object[] { new string[0] });
            Chama(servico, "OnStop");

            Assert.Equal("127.0.0.1", MainMod.FTP_Address);
            // The listing is refused, and the event log must hold an entry with this prefix.
            Assert.Contains("checkftpe:", EventLog());
        }

        [Fact]
        public void CarregaListaEmpresas_SoBasesEurogestComConfig()
        {
            // Three companies are made. Only the first should be listed: the second has the same
            // name prefix but no config row after the delete, and the third has another prefix.
            Nova("eurogest_lista", "500100200", "L01");
            Nova("eurogest_semconfig", "500100201", "L02");
            Executa("eurogest_semconfig", "delete from IMSXPORT_Config");
            Nova("outra_lista", "500100202", "L03");

            Service1 servico = new Service1();
            Chama(servico, "CarregaListaEmpresas");
            // listaEmpresas is private, so it is read by reflection after CarregaListaEmpresas
            // fills it.
            List<Empresa> lista = (List<Empresa>)typeof(Service1).GetField("listaEmpresas", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(servico);

            // Single also fails if this database was listed twice.
            Assert.Equal("500100200", lista.Single(e => e.Database == "eurogest_lista").Contribuinte);
            Assert.DoesNotContain(lista, e => e.Database == "eurogest_semconfig" || e.Database == "outra_lista");
        }

        [Fact]
        public void DataProcVal_RecusaSemValorEValorQueNaoDecifra()
        {
            Nova("eurogest_licenca", "500000900", "V01");
            Service1 servico = new Service1();
            // A new company has no jalridor_password value, so validation fails. The update then
            // stores text that does not decrypt, which must fail too.
            Assert.False((bool)Chama(servico, "DataProcVal", "eurogest_licenca"));

            Executa("eurogest_licenca", "update IMSXPort_Config set jalridor_password=@p0", "nao-cifrado");
            Assert.False((bool)Chama(servico, "DataProcVal", "eurogest_licenca"));

            // The listing enables the 9 characters after celsif as a tax number.
            Chama(servico, "ftpValid_OnDirList", null, new nsoftware.IPWorks.FtpDirListEventArgs("celsif500000900"));
            // listaContribuintes is the private list that the listing handler fills.
            Assert.Contains("500000900", (List<string>)typeof(Service1).GetField("listaContribuintes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(servico));
        }

        [Fact]
        public void ProcessaDados_Automatico_EnviaZipComOsQuatroFicheiros()
        {
            Nova("eurogest_auto", "500000100", "A01");
            Vendas("eurogest_auto");
            ApagaRemoto("PT20261209dA01.zip");

            // Mode 0 with run date 2026-12-10 exports 2026-12-09. The remote name is PT, that day,
            // d and source code A01.
            Assert.True((bool)Chama(new Service1(), "ProcessaDados", new DateTime(2026, 12, 10), 0));

            Dictionary<string, string> zip = Zip("PT20261209dA01.zip");
            // The entries are products, customers, the day's movements and the comparison day's
            // movements, compared in this order.
            Assert.Equal(new[] { "ptp20261209d.A01", "pts20261209d.A01", "ptv20261209d.A01", "ptv20261205d.A01" }, zip.Keys);
            // P3 has no line because its supplier F9 has no Fornece row. Empty supplier and
            // classification fields stay as "", and datasys becomes 20261201.
            Assert.Equal(new[]
            {
                "\"A01\",\"\",\"\",\"P1\",\"Produto Um\",\"\",\"\",\"Fornecedor Um\",\"\",\"\",\"\",\"\",\"\",\"\",\"20261201\"",
                "\"A01\",\"\",\"\",\"P2\",\"Produto Dois\",\"\",\"\",\"Fornecedor Um\",\"\",\"\",\"\",\"\",\"\",\"\",\"20261201\""
            }, Linhas(zip["ptp20261209d.A01"]));
            // Postal codes lose their separator: 1000-001 becomes 1000001 and 4000 002 becomes
            // 4000002. Only C1's code has a TabPostal row, so only C1 gets Lisboa in that column.
            // Dates are written as yyyyMMdd.
            Assert.Equal(new[]
            {
                "\"A01\",\"C1\",\"\",\"\",\"\",\"\",\"Farmacia Um\",\"\",\"Rua A\",\"Lisboa\",\"1\",\"\",\"1000001\",\"Lisboa\",\"\",\"\",\"210000001\",\"\",\"\",\"210000002\",\"a@x.pt\",\"\",\"\",\"\",\"\",\"500000001\",\"\",\"20200506\",\"20261130\"",
                "\"A01\",\"C2\",\"\",\"\",\"\",\"\",\"Farmacia Dois\",\"\",\"Rua B\",\"Porto\",\"2\",\"\",\"4000002\",\"\",\"\",\"\",\"220000001\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"500000002\",\"\",\"20210102\",\"20261130\""
            }, Linhas(zip["pts20261209d.A01"]));
            // The two C1/P1 sales, 10 and 2, stay as separate lines rather than being summed. The
            // 7-unit purchase (CliFor F) has no line.
            Assert.Equal(new[]
            {
                "\"A01\",\"\",\"\",\"C1\",\"\",\"\",\"P1\",1,1,\"\",10,\"\",\"\",\"20261209\"",
                "\"A01\",\"\",\"\",\"C1\",\"\",\"\",\"P1\",1,1,\"\",2,\"\",\"\",\"20261209\"",
                "\"A01\",\"\",\"\",\"C2\",\"\",\"\",\"P2\",1,1,\"\",4,\"\",\"\",\"20261209\""
            }, Linhas(zip["ptv20261209d.A01"]));
            // The 3-unit sale on 2026-12-05 fills the comparison-day file.
            Assert.Equal(new[] { "\"A01\",\"\",\"\",\"C1\",\"\",\"\",\"P2\",1,1,\"\",3,\"\",\"\",\"20261205\"" }, Linhas(zip["ptv20261205d.A01"]));

            // DataUltimaExportacao takes the run date 2026-12-10, not the exported day.
            Assert.Equal(new[] { "2026-12-10" }, Texto("eurogest_auto", "select DataUltimaExportacao from IMSXPORT_Config"));
            Assert.Equal(new[] { "Envio de Dados (PT20261209dA01.zip)" }, Texto("eurogest_auto", "select evento from IMSXPort_Log"));
        }

        [Fact]
        public void ProcessaDados_Pedido_MarcaUmExportadoEDoisAntesDaDataControlo()
        {
            Nova("eurogest_pedido", "500000200", "R01");
            Vendas("eurogest_pedido");
            // Two pending requests: one inside the export year, and one dated before DataControlo
            // 2026-01-01.
            Executa("eurogest_pedido", "insert into IMSXPORT_Pedidos (data,Processado) values (@p0,0)", "2026-12-09");
            Executa("eurogest_pedido", "insert into IMSXPORT_Pedidos (data,Processado) values (@p0,0)", "2025-12-09");
            ApagaRemoto("PT20261209dR01.zip");
            ApagaRemoto("PT20251209dR01.zip");
            Service1 servico = new Service1();
            // TemPedidos finds the rows still at Processado 0.
            Assert.True((bool)Chama(servico, "TemPedidos"));

            Assert.True((bool)Chama(servico, "ProcessaDados", new DateTime(2026, 12, 9), 1));
            Assert.True((bool)Chama(servico, "ProcessaDados", new DateTime(2025, 12, 9), 2));

            // Processado ends as 1 for the exported request and 2 for the one before DataControlo,
            // so TemPedidos then finds none.
            Assert.Equal(new[] { "1", "2" }, Texto("eurogest_pedido", "select Processado from IMSXPORT_Pedidos order by numregisto"));
            Assert.False((bool)Chama(servico, "TemPedidos"));
            // Only the 2026 request produced a zip, with the same four files as an automatic run.
            // The 2025 request uploaded nothing.
            Assert.Equal(4, Zip("PT20261209dR01.zip").Count);
            using (SftpClient sftp = Sftp())
            {
                Assert.False(sftp.Exists("PT20251209dR01.zip"));
            }
            // The request runs leave DataUltimaExportacao as Nova set it, unlike the automatic
            // run.
            Assert.Equal(new[] { "" }, Texto("eurogest_pedido", "select DataUltimaExportacao from IMSXPORT_Config"));
        }

        [Fact]
        public void ProcessaDados_Pedido_LoginOuChaveDoServidorSftpRecusadosFicaPendente()
        {
            Nova("eurogest_recusa", "500000300", "X01");
            Vendas("eurogest_recusa");
            Executa("eurogest_recusa", "insert into IMSXPORT_Pedidos (data,Processado) values (@p0,0)", "2026-12-09");
            ApagaRemoto("PT20261209dX01.zip");
            // Both settings are saved because the test changes them in turn, and the finally block
            // puts them back for later tests in the collection.
            string pass = MainMod.FTP_Pass;
            string chave = MainMod.FTP_HostKey;
            MainMod.FTP_Pass = "errada";
            try
            {
                // A wrong password makes ProcessaDados return false instead of throwing.
                Assert.False((bool)Chama(new Service1(), "ProcessaDados", new DateTime(2026, 12, 9), 1));

                // The right login on a server whose host key is not FTP_HostKey sends nothing.
                MainMod.FTP_Pass = pass;
                MainMod.FTP_HostKey = "SHA256:" + Convert.ToBase64String(new byte[32]).TrimEnd('=');
                Assert.False((bool)Chama(new Service1(), "ProcessaDados", new DateTime(2026, 12, 9), 1));
            }
            finally
            {
                MainMod.FTP_Pass = pass;
                MainMod.FTP_HostKey = chave;
            }
            // This client uses the restored settings, so it can connect and check that neither
            // attempt uploaded the zip.
            using (SftpClient sftp = Sftp())
            {
                Assert.False(sftp.Exists("PT20261209dX01.zip"));
            }

            // The request stays at 0, still pending after both failures.
            Assert.Equal(new[] { "0" }, Texto("eurogest_recusa", "select Processado from IMSXPORT_Pedidos"));
            // The failed upload must leave an event log entry with this prefix.
            Assert.Contains("CriaFicheiros:", EventLog());
        }

        [Fact]
        public void ProcessaPerc2_PercentagemCasasDecimaisEArredondamento()
        {
            Nova("eurogest_perc", "500000400", "Q01");
            Service1 servico = new Service1();
            // Each case rewrites C11 to 10 and 7. A 15% rise gives 11.5 and 8.05: with 0 decimals
            // that is 12 and 8 for normal, 11 and 8 for Defeito, and 12 and 9 for excesso. With 1
            // decimal it is 11.5 and 8.1, and 0% leaves 10 and 7.
            var casos = new[]
            {
                new { Perc = "15", Casas = "0", Modo = "normal", Esperado = new[] { 12.0, 8.0 } },
                new { Perc = "15", Casas = "0", Modo = "Defeito", Esperado = new[] { 11.0, 8.0 } },
                new { Perc = "15", Casas = "0", Modo = "excesso", Esperado = new[] { 12.0, 9.0 } },
                new { Perc = "15", Casas = "1", Modo = "normal", Esperado = new[] { 11.5, 8.1 } },
                new { Perc = "0", Casas = "0", Modo = "excesso", Esperado = new[] { 10.0, 7.0 } }
            };
            foreach (var caso in casos)
            {
                // Both tables are cleared on each pass, so rows and levels from the previous case
                // cannot mix with this one.
                Executa("eurogest_perc", "delete from IMSXPort_TransaMovProduto");
                Executa("eurogest_perc", "delete from IMSXport_MovProduto");
                Executa("eurogest_perc", "insert into IMSXPort_TransaMovProduto (Data,C11) values (@p0,@p1)", "2026-12-09", 10);
                Executa("eurogest_perc", "insert into IMSXPort_TransaMovProduto (Data,C11) values (@p0,@p1)", "2026-12-09", 7);
                Executa("eurogest_perc", "insert into IMSXport_MovProduto (Patamar,Conteudo) values (@p0,@p1)", "Percentagem", caso.Perc);
                Executa("eurogest_perc", "insert into IMSXport_MovProduto (Patamar,Conteudo) values (@p0,@p1)", "CasasDec", caso.Casas);
                Executa("eurogest_perc", "insert into IMSXport_MovProduto (Patamar,Conteudo) values (@p0,@p1)", "Arredonda", caso.Modo);

                Assert.True((bool)Chama(servico, "ProcessaPerc2", "2026-12-09"));

                Assert.Equal(caso.Esperado, Coluna("eurogest_perc", "select C11 from IMSXPort_TransaMovProduto order by numregisto").Select(Convert.ToDouble));
            }
        }

        [Fact]
        public void ConverteEquivalencias_CodigoNacionalNosFicheirosENasTabelasEnviadas()
        {
            Nova("eurogest_equiv", "500000500", "E01");
            Vendas("eurogest_equiv");
            // Maps internal code P2 to national code 5440987.
            Executa("eurogest_equiv", "insert into IMSXPort_Equivalencias (CodigoInterno,CodigoNacional) values (@p0,@p1)", "P2", "5440987");
            ApagaRemoto("PT20261209dE01.zip");

            Assert.True((bool)Chama(new Service1(), "ProcessaDados", new DateTime(2026, 12, 10), 0));

            Dictionary<string, string> zip = Zip("PT20261209dE01.zip");
            Assert.Contains("\"5440987\",\"Produto Dois\"", zip["ptp20261209d.E01"]);
            // Turning the national code back into P2 checks that the 4-unit C2 sale kept its other
            // fields.
            Assert.Contains("\"P2\",1,1,\"\",4", zip["ptv20261209d.E01"].Replace("\"5440987\"", "\"P2\""));
            // P2 must not appear under its internal code in any of the three files.
            Assert.DoesNotContain("\"P2\"", zip["ptp20261209d.E01"] + zip["ptv20261209d.E01"] + zip["ptv20261205d.E01"]);
            // IMSXPORT_MovProdutoEnviadoN4 must hold exactly one row, and it carries the national
            // code.
            Assert.Equal(new[] { "5440987" }, Texto("eurogest_equiv", "select C7 from IMSXPORT_MovProdutoEnviadoN4"));
            Assert.Contains("5440987", Texto("eurogest_equiv", "select C7 from IMSXPORT_MovProdutoEnviado"));
        }

        [Fact]
        public void Filtros_PatamaresHorasEListasCompletasNoTrimestre()
        {
            Nova("eurogest_filtros", "500000600", "T01");
            Vendas("eurogest_filtros");
            // Two connections at a time: a step that leaves its connection open makes the next
            // steps wait for one and fail.
            string servidor = MainMod.SQLServer;
            // The fixture's value is shared by the whole collection, so the finally block restores
            // it.
            MainMod.SQLServer = servidor + ";Max Pool Size=2";
            try
            {
                Service1 servico = new Service1();

                // Group filters: customers in group A keep only C1, and products in group G2 keep
                // only P2.
                Executa("eurogest_filtros", "insert into IMSXport_Clientes (Patamar,Conteudo) values (@p0,@p1)", "Grupo", "A");
                Executa("eurogest_filtros", "insert into IMSXport_Produtos (Patamar,Conteudo) values (@p0,@p1)", "Grupo", "G2");
                Assert.True((bool)Chama(servico, "ProcessaClientes"));
                Assert.True((bool)Chama(servico, "ProcessaProdutos"));
                Assert.Equal(new[] { "C1" }, Texto("eurogest_filtros", "select C2 from IMSXPORT_TransaClientes"));
                Assert.Equal(new[] { "P2" }, Texto("eurogest_filtros", "select C4 from IMSXPORT_TransaProdutos"));

                // Movements: warehouse level and time window; the lists are then cut to what moved.
                Executa("eurogest_filtros", "delete from IMSXport_Clientes");
                Executa("eurogest_filtros", "delete from IMSXport_Produtos");
                // With warehouse A1 and hours 12:00–18:30, only the 18:00 C2/P2 sale on 2026-12-09
                // passes. C1/P1 at 10:00 is before the window, C1/P1 at 19:00 is in A2 and after
                // it, and C1/P2 at 11:00 is a purchase.
                Executa("eurogest_filtros", "insert into IMSXport_MovProduto (Patamar,Conteudo) values (@p0,@p1)", "Armazem", "A1");
                Executa("eurogest_filtros", "insert into IMSXport_MovProduto (Patamar,Conteudo) values (@p0,@p1)", "Hora>=", "12:00");
                Executa("eurogest_filtros", "insert into IMSXport_MovProduto (Patamar,Conteudo) values (@p0,@p1)", "Hora<=", "18:30");
                Chama(servico, "ProcessaClientes");
                Chama(servico, "ProcessaProdutos");
                Assert.True((bool)Chama(servico, "ProcessaMovProduto", "2026-12-09", "2026-12-05", false));
                Assert.Equal(new[] { "C2|P2" }, Texto("eurogest_filtros", "select C4 + '|' + C7 from IMSXPORT_MovProdutoEnviado"));
                // The customer and product lists are then cut to C2 and P2, the only ones in that
                // movement.
                Assert.Equal(new[] { "C2" }, Texto("eurogest_filtros", "select C2 from IMSXPORT_TransaClientes"));
                Assert.Equal(new[] { "P2" }, Texto("eurogest_filtros", "select C4 from IMSXPORT_TransaProdutos"));

                // On a quarter's first day the full lists stay.
                Movimento("eurogest_filtros", "2026-10-01", "13:00", "C2", "P2", 1, "C", "A1");
                Chama(servico, "ProcessaClientes");
                Chama(servico, "ProcessaProdutos");
                Assert.True((bool)Chama(servico, "ProcessaMovProduto", "2026-10-01", "2026-09-27", false));
                Assert.Equal(new[] { "C1", "C2" }, Texto("eurogest_filtros", "select C2 from IMSXPORT_TransaClientes order by C2"));
                Assert.Equal(new[] { "P1", "P2" }, Texto("eurogest_filtros", "select C4 from IMSXPORT_TransaProdutos order by C4"));
            }
            finally
            {
                MainMod.SQLServer = servidor;
            }
        }
    }
}
