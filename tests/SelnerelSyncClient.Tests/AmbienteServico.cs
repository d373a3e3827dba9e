using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Topshelf;
using WindowsServiceClient;
using Xunit;

namespace SelnerelSyncClient.Tests
{
    /// <summary>
    /// Sobe os stand-ins do SQL Server e do retaguarda em portas próprias e inicia o serviço como o Program o inicia.
    /// </summary>
    public class AmbienteServico : IDisposable
    {
        public const string UrlRetaguarda = "http://localhost:18088";
        public const string StringConexao = "Data Source=127.0.0.1,14330;Initial Catalog=Endpoint;User ID=sa;Password=x";
        public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "selnerel-testes-" + Guid.NewGuid().ToString("N"));
        public readonly Processo Sql, Retaguarda;
        public readonly HostControlTeste Host = new HostControlTeste();
        public readonly bool Iniciou;
        readonly ConnectedService servico = new ConnectedService();

        public AmbienteServico()
        {
            Sql = new Processo("SqlServerStandIn", "--port 14330 --data \"" + Pasta + "/dados\" --run Endpoint \"" + Raiz + "/src/Database/Endpoint.sql\"");
            Retaguarda = new Processo("RetaguardaStandIn", UrlRetaguarda + " --xml \"" + Pasta + "/retaguarda\"");
            Executar("CREATE TABLE PRODUTO (CODIGO NUMERIC(18,0) NOT NULL PRIMARY KEY, NOME NVARCHAR(50) NULL, OBS NVARCHAR(50) NULL)");

            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientSynchService.config"),
                "<Nini><Section Name='EndpointSQLServer'><Key Name='Server' Value='127.0.0.1,14330' /><Key Name='WindowsAuthentication' Value='False' />" +
                "<Key Name='Password' Value='x' /></Section><Section Name='ServidorRetaguarda'><Key Name='UrlServidor' Value='" + UrlRetaguarda + "' /></Section></Nini>");
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelnerelSyncClientService.log"));
            // Removes a file that may be left at the IPC pipe's path from an earlier run, before
            // the service is started.
            File.Delete("/tmp/CoreFxPipe_SelnerelSyncWCFServiceEndpointIPC");
            Program.GerarGuidToken();
            using (var _chave = Registry.LocalMachine.OpenSubKey(@"Software\Selnerel\Synchronization Client\Identity", true))
                _chave.SetValue("Endpoint", 1);

            // Start's result is kept for tests to check instead of throwing; if the connection
            // isn't made within 30 seconds, the constructor still returns.
            Iniciou = servico.Start(Host);
            Esperar(() => ConexaoRealTimeRetaguarda.Instance.StatusConexao_Current == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected, 30);
        }

        /// <summary>
        /// Polls every 200 ms and checks once more after the deadline, so a condition that turns
        /// true late still gives true; with 30 seconds that is about 150 polls.
        /// </summary>
        public static bool Esperar(Func<bool> Condicao, int Segundos)
        {
            var _limite = DateTime.Now.AddSeconds(Segundos);
            while (!Condicao() && DateTime.Now < _limite)
                Thread.Sleep(200);
            return Condicao();
        }

        public static void Executar(string Comando)
        {
            using (var _conexao = new SqlConnection(StringConexao))
            {
                _conexao.Open();
                new SqlCommand(Comando, _conexao).ExecuteNonQuery();
            }
        }

        public static object Consultar(string Consulta)
        {
            using (var _conexao = new SqlConnection(StringConexao))
            {
                _conexao.Open();
                return new SqlCommand(Consulta, _conexao).ExecuteScalar();
            }
        }

        public void Dispose()
        {
            servico.Stop(Host);
            // No Mono, fechar o ServiceHost não encerra a espera por conexão no pipe do IPC; conectar a libera antes de o AppDomain ser descarregado.
            using (var _pipe = new NamedPipeClientStream(".", "SelnerelSyncWCFServiceEndpointIPC"))
                _pipe.Connect(5000);
            Sql.Dispose();
            Retaguarda.Dispose();
        }
    }

    [CollectionDefinition("Servico")]
    public class ColecaoServico : ICollectionFixture<AmbienteServico> { }

    public class HostControlTeste : HostControl
    {
        /// <summary>
        /// Counters only: Stop and Restart stop nothing, so tests can read how often the service
        /// asked for either.
        /// </summary>
        public int Paradas, Reinicios;
        public void Stop() { Paradas++; }
        public void Restart() { Reinicios++; }
    }

    /// <summary>
    /// Um stand-in em execução sob o Mono, com a saída guardada e a entrada aberta para comandos.
    /// </summary>
    public class Processo : IDisposable
    {
        readonly Process processo;
        readonly List<string> linhas = new List<string>();

        public Processo(string Projeto, string Argumentos)
        {
            string _exe = Path.Combine(AmbienteServico.Raiz, "stubs", Projeto, "bin", Projeto + ".exe");
            processo = Process.Start(new ProcessStartInfo("mono", "\"" + _exe + "\" " + Argumentos) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // OutputDataReceived is raised on another thread, hence the lock, which Saida shares.
            processo.OutputDataReceived += (s, e) => { lock (linhas) linhas.Add(e.Data); };
            processo.BeginOutputReadLine();
            // Readiness is the text "listening on" in the output; if it isn't seen within 30
            // seconds, the output so far goes into the exception.
            if (!Esperar("listening on", 30))
                throw new InvalidOperationException(Projeto + " não iniciou:" + Environment.NewLine + Saida);
        }

        public string Saida
        {
            get { lock (linhas) return string.Join("\n", linhas); }
        }

        public bool Esperar(string Texto, int Segundos)
        {
            return AmbienteServico.Esperar(() => Saida.Contains(Texto), Segundos);
        }

        public void Enviar(string Comando)
        {
            processo.StandardInput.WriteLine(Comando);
            // Flushes so the line reaches the process now instead of staying buffered.
            processo.StandardInput.Flush();
        }

        public void Dispose()
        {
            // WaitForExit makes Dispose return only once the process is gone, so its port can be
            // bound again.
            processo.Kill();
            processo.WaitForExit();
        }
    }
}
