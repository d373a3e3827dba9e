/*
 * Tests the shared rules that run without the live service. These are turning replication XML into
 * T-SQL, filling the client config file with defaults, building a SQL connection string from a
 * config section, and merging the registry identity into a Nini configuration. The assembly-wide
 * attribute turns off parallel runs for every test class. That matters because the config test
 * rewrites the client config file in the service directory and the identity test writes to the
 * registry, and the service tests read both.
 */
using Microsoft.Win32;
using Nini.Config;
using SharedWindowsServicesUtilities;
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Text;
using WindowsServiceClient;
using WindowsServiceClient.Util;
using Utilitarios = SharedWindowsServicesUtilities.Utilitarios;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelnerelSyncClient.Tests
{
    public class RegrasTests
    {
        /// <summary>
        /// Encodes the text as UTF-8 bytes before wrapping it, so accented values such as "D'Ávila"
        /// reach XmlToSQL unchanged.
        /// </summary>
        static SqlXml Xml(string Texto)
        {
            return new SqlXml(new MemoryStream(Encoding.UTF8.GetBytes(Texto)));
        }

        [Fact]
        public void XmlToSQL_GeraUmComandoPorLinhaComLiteraisENulos()
        {
            var _retorno = Utilitarios.XmlToSQL(Xml(
                "<Replicacao Tabela='PRODUTO'>" +
                "<Linha Operacao='Inserir'><Campo Nome='CODIGO' Chave='S'>1</Campo><Campo Nome='NOME'>D'Ávila</Campo><Campo Nome='OBS' Nulo='S'/></Linha>" +
                "<Linha Operacao='Alterar'><Campo Nome='CODIGO' Chave='S'>1</Campo><Campo Nome='NOME' Nulo='S'/></Linha>" +
                "<Linha Operacao='Excluir'><Campo Nome='CODIGO' Chave='S'>2</Campo></Linha></Replicacao>"));

            // Item2 is the failure message, so a rejected XML shows its own error text in the test
            // output.
            Assert.True(_retorno.Item1, _retorno.Item2);
            // Item4 carries the table name taken from the Tabela attribute of the root element.
            Assert.Equal("PRODUTO", _retorno.Item4);
            Assert.Equal(new[] {
                "INSERT INTO [PRODUTO] ([CODIGO], [NOME], [OBS]) VALUES (N'1', N'D''Ávila', NULL); SET @ROWCOUNT = @@ROWCOUNT;",
                "UPDATE [PRODUTO] SET [NOME] = NULL WHERE [CODIGO] = N'1'; SET @ROWCOUNT = @@ROWCOUNT;",
                "DELETE FROM [PRODUTO] WHERE [CODIGO] = N'2'; SET @ROWCOUNT = @@ROWCOUNT;" }, _retorno.Item3);
        }

        /// <summary>
        /// Each case breaks one rule: XML that is not closed, a root with no Tabela, an Operacao
        /// outside Inserir/Alterar/Excluir, and an Excluir with no key field to build a WHERE from.
        /// Every case must come back as Item1 false with a non-empty message, not as an exception.
        /// </summary>
        [Theory]
        [InlineData("<Replicacao Tabela='PRODUTO'><Linha>")]
        [InlineData("<Replicacao><Linha Operacao='Inserir'><Campo Nome='A'>1</Campo></Linha></Replicacao>")]
        [InlineData("<Replicacao Tabela='PRODUTO'><Linha Operacao='Mesclar'><Campo Nome='A' Chave='S'>1</Campo></Linha></Replicacao>")]
        [InlineData("<Replicacao Tabela='PRODUTO'><Linha Operacao='Excluir'><Campo Nome='A'>1</Campo></Linha></Replicacao>")]
        public void XmlToSQL_RecusaXmlInvalido(string Texto)
        {
            var _retorno = Utilitarios.XmlToSQL(Xml(Texto));

            Assert.False(_retorno.Item1);
            Assert.NotEmpty(_retorno.Item2);
        }

        [Fact]
        public void Configuracao_MantemValoresPresentesECompletaOsPadroes()
        {
            string _arquivo = Path.Combine(Utilitarios.ServiceDirectory(), "ClientSynchService.config");
            // Keeps the current file content so the finally block can put it back. If no file
            // existed, the test file is left in place.
            string _original = File.Exists(_arquivo) ? File.ReadAllText(_arquivo) : null;
            try
            {
                // The file holds only EndpointSQLServer.Server. Keys left out, and the whole
                // ServidorRetaguarda section, must be added by the default routine, while "loja01"
                // must survive.
                File.WriteAllText(_arquivo, "<Nini><Section Name='EndpointSQLServer'><Key Name='Server' Value='loja01' /></Section></Nini>");

                XmlConfigHelperClientEndpoint.SetConfigFileDefaultValues();

                var _config = new XmlConfigSource(_arquivo);
                Assert.Equal("loja01", _config.Configs["EndpointSQLServer"].GetString("Server"));
                Assert.Equal("Endpoint", _config.Configs["EndpointSQLServer"].GetString("Database"));
                Assert.Equal("http://localhost:8088", _config.Configs["ServidorRetaguarda"].GetString("UrlServidor"));
            }
            finally
            {
                if (_original != null)
                    File.WriteAllText(_arquivo, _original);
            }
        }

        /// <summary>
        /// Both flag values map Server to DataSource and Database to InitialCatalog. With "True",
        /// integrated security is set and no password goes into the string. With "False", the
        /// User/Password login is used.
        /// </summary>
        [Theory]
        [InlineData("False", false)]
        [InlineData("True", true)]
        public void StringDeConexao_VemDaSecao(string WindowsAuthentication, bool Integrada)
        {
            var _config = new XmlConfigSource();
            var _secao = _config.AddConfig("EndpointSQLServer");
            _secao.Set("Server", "127.0.0.1,1433");
            _secao.Set("Database", "Endpoint");
            _secao.Set("WindowsAuthentication", WindowsAuthentication);
            _secao.Set("User", "sa");
            _secao.Set("Password", "segredo");

            // Parses the generated string back so the checks do not depend on key order or key
            // spelling in the text.
            var _builder = new SqlConnectionStringBuilder(Utilitarios.GetSQLConnectionString(_config, "EndpointSQLServer"));

            Assert.Equal("127.0.0.1,1433", _builder.DataSource);
            Assert.Equal("Endpoint", _builder.InitialCatalog);
            Assert.Equal(Integrada, _builder.IntegratedSecurity);
            Assert.Equal(Integrada ? "" : "segredo", _builder.Password);
        }

        /// <summary>
        /// GerarGuidToken is called twice, and LocalToken is read between the calls. The test
        /// asserts that the second call does not change LocalToken. After the registry source is
        /// merged, the XML source keeps its ServidorRetaguarda section and gains an Identity
        /// section.
        /// </summary>
        [Fact]
        public void Identidade_DoRegistroEntraNaConfiguracaoSemTrocarOToken()
        {
            Program.GerarGuidToken();
            var _registro = new RegistryConfigSource();
            _registro.AddMapping(Registry.LocalMachine, "Software\\Selnerel\\Synchronization Client\\Identity");
            string _tokenLocal = _registro.Configs["Identity"].GetString("LocalToken");

            Program.GerarGuidToken();
            var _config = new XmlConfigSource();
            _config.AddConfig("ServidorRetaguarda");
            var _identidade = new RegistryConfigSource();
            _identidade.AddMapping(Registry.LocalMachine, "Software\\Selnerel\\Synchronization Client\\Identity");
            _config.Merge(_identidade);

            Assert.NotNull(_config.Configs["ServidorRetaguarda"]);
            Assert.Equal(_tokenLocal, _config.Configs["Identity"].GetString("LocalToken"));
            Assert.NotEqual(Guid.Empty, Guid.Parse(_tokenLocal));
            // LocalToken must be a real Guid, while ServerToken reads back as the empty Guid.
            Assert.Equal(Guid.Empty, Guid.Parse(_config.Configs["Identity"].GetString("ServerToken")));
        }
    }
}
