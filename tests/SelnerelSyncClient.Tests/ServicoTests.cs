using Microsoft.Win32;
using Nini.Config;
using System;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using WindowsServiceClient;
using WindowsServiceClient.IPC_WCF_Service;
using WindowsUI_WindowsService_SharedClient.IPC.DTO;
using Xunit;
using static SelnerelSyncClient.Tests.AmbienteServico;
using Utilitarios = SharedWindowsServicesUtilities.Utilitarios;

namespace SelnerelSyncClient.Tests
{
    [Collection("Servico")]
    public class ServicoTests
    {
        /// <summary>
        /// Supplied by xUnit for the collection, so database rows, back-office output and host
        /// counters carry over from one test to the next.
        /// </summary>
        readonly AmbienteServico ambiente;

        public ServicoTests(AmbienteServico Ambiente)
        {
            ambiente = Ambiente;
        }

        /// <summary>
        /// Codigo and Nome are joined into the XML without escaping, so callers pass plain text
        /// without XML markup characters.
        /// </summary>
        static string Linha(string Operacao, int Codigo, string Nome)
        {
            return "<Linha Operacao='" + Operacao + "'><Campo Nome='CODIGO' Chave='S'>" + Codigo + "</Campo><Campo Nome='NOME'>" + Nome + "</Campo></Linha>";
        }

        static string XmlProduto(params string[] Linhas)
        {
            return "<Replicacao Tabela='PRODUTO'>" + string.Concat(Linhas) + "</Replicacao>";
        }

        /// <summary>
        /// Adds a pending row (ENVIADO='N') whose CONTEUDO names its own registro, so the uploaded
        /// file can later be matched to the row. Endpoint 1 is the service's own endpoint, as the
        /// login check expects "Endpoint=1". Rows for endpoint 2 are foreign to it.
        /// </summary>
        static void InserirPendente(int Registro, int Endpoint)
        {
            Executar("INSERT INTO SOLDEVEL_UPLOAD (REGISTRO, DATA_HORA, CONTEUDO, ENVIADO, ENDPOINT) VALUES (" + Registro + ", '2026-01-02 03:04:05', N'<xml registro=\"" + Registro + "\"/>', 'N', " + Endpoint + ")");
        }

        /// <summary>
        /// Checks the effects of start-up. These are the config file written with the environment's
        /// server, the "Versão:" line in the log, the pipe file used for IPC, the Conectado state,
        /// and a login reaching the back office with Endpoint=1, the empty ServerToken and the
        /// LocalToken from the registry.
        /// </summary>
        [Fact]
        public void Inicio_GravaConfiguracaoIdentidadeAbreIPCEConecta()
        {
            Assert.True(ambiente.Iniciou);
            var _config = new XmlConfigSource(Path.Combine(Utilitarios.ServiceDirectory(), "ClientSynchService.config"));
            Assert.Equal("127.0.0.1,14330", _config.Configs["EndpointSQLServer"].GetString("Server"));
            Assert.Equal("Endpoint", _config.Configs["EndpointSQLServer"].GetString("Database"));
            string _tokenLocal = (string)Registry.LocalMachine.OpenSubKey(@"Software\Selnerel\Synchronization Client\Identity").GetValue("LocalToken");

            Assert.Contains("Versão:", File.ReadAllText(Path.Combine(Utilitarios.ServiceDirectory(), "SelnerelSyncClientService.log")));
            Assert.True(File.Exists("/tmp/CoreFxPipe_SelnerelSyncWCFServiceEndpointIPC"));
            Assert.Equal(RetaguardaConnection_State.Conectado, new ServiceIPC_Implementation().GetRetaguardaConnection_CurrentState());
            Assert.True(ambiente.Retaguarda.Esperar("Endpoint=1 ServerToken=" + Guid.Empty + " LocalToken=" + _tokenLocal, 10));
        }

        /// <summary>
        /// Runs mono in the service directory with MONO_EVENTLOG_TYPE pointed at a local folder, so
        /// event sources are created as directories under that folder. Returns the exit code after
        /// the process ends.
        /// </summary>
        static int ExecutarMono(string Argumentos, string PastaEventos)
        {
            var _info = new ProcessStartInfo("mono", Argumentos) { UseShellExecute = false, WorkingDirectory = Utilitarios.ServiceDirectory() };
            _info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + PastaEventos;
            var _processo = Process.Start(_info);
            _processo.WaitForExit();
            return _processo.ExitCode;
        }

        /// <summary>
        /// "install" must create the Selnerel event source folder. ServerToken is then deleted, and
        /// installutil must write it back into Mono's file-backed registry, which shows up in
        /// values.xml.
        /// </summary>
        [Fact]
        public void Instalacao_InstallEInstallutilExecutamOsGanchos()
        {
            string _eventos = Path.Combine(ambiente.Pasta, "eventlog");
            Assert.Equal(0, ExecutarMono("SelnerelSyncClient.exe install", _eventos));
            Assert.True(Directory.Exists(Path.Combine(_eventos, "Selnerel")));

            using (var _chave = Registry.LocalMachine.OpenSubKey(@"Software\Selnerel\Synchronization Client\Identity", true))
                _chave.DeleteValue("ServerToken");
            Assert.Equal(0, ExecutarMono("/usr/lib/mono/4.5/installutil.exe SelnerelSyncClient.exe", _eventos));
            Assert.Contains("name=\"ServerToken\"", File.ReadAllText("/etc/mono/registry/LocalMachine/software/selnerel/synchronization client/identity/values.xml"));
        }

        /// <summary>
        /// Row 51 goes in before 50, so reading 50 first proves the order comes from OrderBy on
        /// REGISTRO and not from insert order.
        /// </summary>
        [Fact]
        public void BancoEndpoint_LePendenteEmOrdemEMarcaSomenteNoCommit()
        {
            InserirPendente(51, 2);
            InserirPendente(50, 2);
            try
            {
                using (var _db = DbEndpointEntityModel.CreateContext())
                {
                    var _pendente = _db.SOLDEVEL_UPLOAD.Where(e => e.ENVIADO == "N").OrderBy(o => o.REGISTRO).First();
                    // REGISTRO is compared as a decimal (50m), and DATA_HORA must come back as
                    // exactly the inserted timestamp.
                    Assert.Equal(50m, _pendente.REGISTRO);
                    Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), _pendente.DATA_HORA);

                    // Marking the row inside a rolled-back transaction must leave 'N'. Only the
                    // committed call below turns it into 'S'.
                    using (var _tran = _db.Database.BeginTransaction())
                    {
                        _db.USP_UPD_SOLDEVEL_UPLOAD(_pendente.REGISTRO);
                        _tran.Rollback();
                    }
                    Assert.Equal("N", Consultar("SELECT ENVIADO FROM SOLDEVEL_UPLOAD WHERE REGISTRO = 50"));

                    using (var _tran = _db.Database.BeginTransaction())
                    {
                        _db.USP_UPD_SOLDEVEL_UPLOAD(_pendente.REGISTRO);
                        _tran.Commit();
                    }
                    Assert.Equal("S", Consultar("SELECT ENVIADO FROM SOLDEVEL_UPLOAD WHERE REGISTRO = 50"));
                }
            }
            finally
            {
                // Deleting both rows matters because row 51 stays pending and would break the
                // zero-pending count in the upload test.
                Executar("DELETE FROM SOLDEVEL_UPLOAD WHERE REGISTRO IN (50, 51)");
            }
        }

        /// <summary>
        /// Rows 11 and 10 belong to endpoint 1. After Run, no row in the table may stay pending.
        /// The back office must report registro=11 with operacao=U, receive UploadXml for 10 before
        /// 11, and store a file for 11 holding that row's CONTEUDO.
        /// </summary>
        [Fact]
        public async Task Upload_EnviaPendentesEmOrdemEMarcaEnviados()
        {
            InserirPendente(11, 1);
            InserirPendente(10, 1);

            await UploadXmlService.Instance.Run();

            Assert.True(Esperar(() => (int)Consultar("SELECT COUNT(*) FROM SOLDEVEL_UPLOAD WHERE ENVIADO = 'N'") == 0, 10));
            Assert.True(ambiente.Retaguarda.Esperar("registro=11, operacao=U", 10));
            string _saida = ambiente.Retaguarda.Saida;
            Assert.True(_saida.IndexOf("UploadXml(registro=10)") < _saida.IndexOf("UploadXml(registro=11)"));
            Assert.Contains("<xml registro=\"11\"/>", File.ReadAllText(Directory.GetFiles(Path.Combine(ambiente.Pasta, "retaguarda", "uploads"), "*11*").First()));
        }

        /// <summary>
        /// One endpoint-2 row makes the upload stop. The back office gets a failure naming the
        /// Endpoint field, UploadXml is never called for 20, and the row stays 'N'.
        /// </summary>
        [Fact]
        public async Task Upload_ParaNoXmlDeOutroEndpoint()
        {
            InserirPendente(20, 2);
            try
            {
                await UploadXmlService.Instance.Run();

                Assert.True(ambiente.Retaguarda.Esperar("sucesso=False, erro=Xml Pendente gerado com valor do campo 'Endpoint'", 10));
                Assert.DoesNotContain("UploadXml(registro=20)", ambiente.Retaguarda.Saida);
                Assert.Equal("N", Consultar("SELECT ENVIADO FROM SOLDEVEL_UPLOAD WHERE REGISTRO = 20"));
            }
            finally
            {
                Executar("DELETE FROM SOLDEVEL_UPLOAD WHERE REGISTRO = 20");
            }
        }

        /// <summary>
        /// First, a1 and a2 are applied in order: insert 1 and 2, then change 2. Every download
        /// file must be removed, and the final NOME must be "Pão de queijo".
        /// </summary>
        [Fact]
        public async Task Download_AplicaXmlsEMarcaLidosERecusaXmlRuim()
        {
            string _downloads = Path.Combine(ambiente.Pasta, "retaguarda", "downloads");
            File.WriteAllText(Path.Combine(_downloads, "a1.xml"), XmlProduto(Linha("Inserir", 1, "Café"), Linha("Inserir", 2, "Pão")));
            File.WriteAllText(Path.Combine(_downloads, "a2.xml"), XmlProduto(Linha("Alterar", 2, "Pão de queijo")));

            await DownloadXmlService.Instance.Run();

            Assert.True(Esperar(() => Directory.GetFiles(_downloads).Length == 0, 10));
            Assert.Equal("Pão de queijo", Consultar("SELECT NOME FROM PRODUTO WHERE CODIGO = 2"));
            Assert.True(ambiente.Retaguarda.Esperar("sucesso=True, erro=Não há XML para download., registro=2, operacao=D", 10));

            // Both rows get OBS 'igual', so an Excluir keyed on OBS matches 2 rows. The run must
            // refuse it with that count, delete nothing, and leave b1.xml in the folder.
            Executar("UPDATE PRODUTO SET OBS = 'igual' WHERE CODIGO IN (1, 2)");
            File.WriteAllText(Path.Combine(_downloads, "b1.xml"), "<Replicacao Tabela='PRODUTO'><Linha Operacao='Excluir'><Campo Nome='OBS' Chave='S'>igual</Campo></Linha></Replicacao>");
            try
            {
                await DownloadXmlService.Instance.Run();

                Assert.True(ambiente.Retaguarda.Esperar("sucesso=False, erro=O comando T-SQL afetou 2 registros", 10));
                Assert.Equal(2, (int)Consultar("SELECT COUNT(*) FROM PRODUTO WHERE CODIGO IN (1, 2)"));
                Assert.True(File.Exists(Path.Combine(_downloads, "b1.xml")));
            }
            finally
            {
                File.Delete(Path.Combine(_downloads, "b1.xml"));
            }

            // O servidor responde falha ao DownloadXml quando não consegue ler o XML.
            string _ilegivel = Path.Combine(_downloads, "c1.xml");
            // A symbolic link to a path that does not exist appears in the folder listing but
            // cannot be read, which drives the "Could not find file" failure.
            Process.Start("ln", "-s \"" + Path.Combine(ambiente.Pasta, "naoexiste") + "\" \"" + _ilegivel + "\"").WaitForExit();
            try
            {
                await DownloadXmlService.Instance.Run();

                Assert.True(ambiente.Retaguarda.Esperar("sucesso=False, erro=Could not find file", 10));
            }
            finally
            {
                File.Delete(_ilegivel);
            }
        }

        [Fact]
        public void XmlToSQL_AplicaNoBancoOuDesfazTudo()
        {
            // One call inserts 60 and 61 and then changes 61 to a name with an apostrophe,
            // checking that the quote survives into the database.
            Utilitarios.XmlToSQL(new SqlXml(new XmlTextReader(XmlProduto(Linha("Inserir", 60, "A"), Linha("Inserir", 61, "B"), Linha("Alterar", 61, "O'Brien")), XmlNodeType.Document, null)), StringConexao, false, true);
            Assert.Equal("O'Brien", Consultar("SELECT NOME FROM PRODUTO WHERE CODIGO = 61"));

            // With OBS 'dup' on both rows, the Alterar keyed on OBS hits 2 rows and throws. The
            // check on 62 and NOME 'X' confirms that the earlier insert of 62 in the same XML was
            // rolled back.
            Executar("UPDATE PRODUTO SET OBS = 'dup' WHERE CODIGO IN (60, 61)");
            var _duasLinhas = XmlProduto(Linha("Inserir", 62, "C")).Replace("</Replicacao>", "<Linha Operacao='Alterar'><Campo Nome='OBS' Chave='S'>dup</Campo><Campo Nome='NOME'>X</Campo></Linha></Replicacao>");

            Assert.Throws<InvalidOperationException>(() => Utilitarios.XmlToSQL(new SqlXml(new XmlTextReader(_duasLinhas, XmlNodeType.Document, null)), StringConexao, false, true));
            Assert.Equal(0, (int)Consultar("SELECT COUNT(*) FROM PRODUTO WHERE CODIGO = 62 OR NOME = 'X'"));
        }

        /// <summary>
        /// The back office pushes SendOneXmlToServer for row 30. The reply is serialized as a tuple
        /// of success, empty message and the registro, and the row must end up marked 'S'.
        /// </summary>
        [Fact]
        public void ComandoSendOneXmlToServer_EnviaUmPendenteEResponde()
        {
            InserirPendente(30, 1);
            ambiente.Retaguarda.Enviar("SendOneXmlToServer 30");

            Assert.True(ambiente.Retaguarda.Esperar("\"Item1\":true,\"Item2\":\"\",\"Item3\":30", 15));
            Assert.Equal("S", Consultar("SELECT ENVIADO FROM SOLDEVEL_UPLOAD WHERE REGISTRO = 30"));
        }

        [Fact]
        public void ComandoReceiveOneXmlFromServer_AplicaSoParaEsteEndpoint()
        {
            string _arquivo = Path.Combine(ambiente.Pasta, "receber.xml");
            File.WriteAllText(_arquivo, XmlProduto(Linha("Inserir", 40, "Recebido")));

            // The first argument is the endpoint. Endpoint 2 is rejected because the service is
            // configured as endpoint 1.
            ambiente.Retaguarda.Enviar("ReceiveOneXmlFromServer 2 " + _arquivo + " 30");
            Assert.True(ambiente.Retaguarda.Esperar("Endpoint configurada no Synch diferente do Xml Recebido.", 15));

            // Um comando que falha desfaz os anteriores do mesmo XML, mesmo com a resposta de falha confirmada pelo servidor.
            string _falha = Path.Combine(ambiente.Pasta, "falha.xml");
            // Row 41 inserts, then the row for 42 names the column NAOEXISTE, so the SQL fails and
            // the reply starts with false and the table name.
            File.WriteAllText(_falha, XmlProduto(Linha("Inserir", 41, "Primeira")).Replace("</Replicacao>", "<Linha Operacao='Inserir'><Campo Nome='CODIGO' Chave='S'>42</Campo><Campo Nome='NAOEXISTE'>x</Campo></Linha></Replicacao>"));
            ambiente.Retaguarda.Enviar("ReceiveOneXmlFromServer 1 " + _falha + " 30");
            Assert.True(ambiente.Retaguarda.Esperar("\"Item1\":false,\"Item2\":\"Tabela:PRODUTO", 15));

            // The same file with endpoint 1 succeeds, so row 40 appears. The count of 0 for row 41
            // then shows the earlier failed XML left nothing behind.
            ambiente.Retaguarda.Enviar("ReceiveOneXmlFromServer 1 " + _arquivo + " 30");
            Assert.True(ambiente.Retaguarda.Esperar("Xml Processado com Sucesso.", 15));
            Assert.True(Esperar(() => "Recebido".Equals(Consultar("SELECT NOME FROM PRODUTO WHERE CODIGO = 40")), 10));
            Assert.Equal(0, (int)Consultar("SELECT COUNT(*) FROM PRODUTO WHERE CODIGO = 41"));
        }

        [Fact]
        public void ComandoForceClientDisconnect_DesconectaEReconecta()
        {
            // The reason text passed after the command must show up in the log as
            // "Motivo:manutenção".
            ambiente.Retaguarda.Enviar("ForceClientDisconnect manutenção");

            string _log = Path.Combine(Utilitarios.ServiceDirectory(), "SelnerelSyncClientService.log");
            Assert.True(Esperar(() => File.ReadAllText(_log).Contains("Motivo:manutenção"), 15));
            // Reconnection gets a longer wait (50) than the log check, and the state is read from
            // the SignalR connection itself.
            Assert.True(Esperar(() => ConexaoRealTimeRetaguarda.Instance.StatusConexao_Current == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected, 50));
        }

        [Fact]
        public async Task Servidor_TesteLoginEUtilizarTokenRespondem()
        {
            // Calls the hub proxy directly. Teste must show up as "Echo()" in the back-office
            // output, Login and UtilizarToken must return success, and the identifier passed to
            // UtilizarToken must reach the back office.
            var _servidor = ConexaoRealTimeRetaguarda.Instance.Server;
            var _identificador = Guid.NewGuid();

            _servidor.Teste();
            Assert.True((await _servidor.Login(1, Guid.Empty, Guid.NewGuid())).Item1);
            Assert.True((await _servidor.UtilizarToken(1, Guid.NewGuid(), _identificador)).Item1);
            Assert.True(ambiente.Retaguarda.Esperar("Echo()", 10));
            Assert.True(ambiente.Retaguarda.Esperar("identificadorEndpoint=" + _identificador, 10));
        }

        [Fact]
        public void IPC_TestesDeConexaoTokenEControleDoServico()
        {
            var _ipc = new ServiceIPC_Implementation();

            // TestUrl succeeds for the environment URL, fails for the unused port 18099, and
            // reports the Uri message for an empty string.
            Assert.True(_ipc.TestUrl(UrlRetaguarda).Item1);
            Assert.False(_ipc.TestUrl("http://localhost:18099").Item1);
            Assert.Equal("Invalid URI: The URI is empty.", _ipc.TestUrl("").Item2);
            // The database check succeeds for Endpoint and returns the server's "Cannot open
            // database" text for a missing database.
            Assert.True(_ipc.TestDataBaseConnection("127.0.0.1,14330", false, "sa", "x", "Endpoint").Item1);
            var _falha = _ipc.TestDataBaseConnection("127.0.0.1,14330", false, "sa", "x", "NaoExiste");
            Assert.False(_falha.Item1);
            Assert.Contains("Cannot open database \"NaoExiste\"", _falha.Item2);

            var _identificador = Guid.NewGuid();
            Assert.True(_ipc.UtilizarToken(1, Guid.NewGuid(), _identificador).Item1);
            Assert.True(ambiente.Retaguarda.Esperar("identificadorEndpoint=" + _identificador, 10));

            // Stop and restart go through the environment's host, which must record each exactly
            // once.
            _ipc.StopWindowsService();
            _ipc.RestartWindowsService();
            Assert.Equal(1, ambiente.Host.Paradas);
            Assert.Equal(1, ambiente.Host.Reinicios);
        }
    }
}
