// Substituto do Topshelf (hospedeiro de serviços Windows, não servido pelo NuGet), apenas com o que Program.cs usa.
// Sem argumento ou com "run", executa o serviço no console até Ctrl+C (ou HostControl.Stop) e então o encerra;
// "install" e "uninstall" executam os ganchos de instalação, pois aqui não há gerenciador de serviços.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Topshelf
{
    public interface ServiceControl
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
    }

    public interface HostControl
    {
        void Stop();
        void Restart();
    }

    public class InstallHostSettings
    {
        public string ServiceName { get; internal set; }
    }

    public class ServiceRecoveryConfigurator
    {
        /// <summary>
        /// Recovery options are accepted and dropped here; Topshelf applies them to the installed
        /// service.
        /// </summary>
        public void OnCrashOnly() { }
        public void RestartService(int delayInMinutes) { }
        public void SetResetPeriod(int days) { }
    }

    public class ServiceConfigurator<T>
    {
        internal Func<string, T> Construir;
        internal Func<T, HostControl, bool> Iniciar, Parar;

        public void ConstructUsing(Func<string, T> factory) { Construir = factory; }
        public void WhenStarted(Func<T, HostControl, bool> start) { Iniciar = start; }
        public void WhenStopped(Func<T, HostControl, bool> stop) { Parar = stop; }
    }

    public class HostConfigurator
    {
        internal string NomeServico;
        internal Action<InstallHostSettings> AntesInstalar = s => { }, DepoisInstalar = s => { };
        internal Action<Exception> AoErro = e => { };
        internal Func<HostControl, bool> Iniciar, Parar;

        public void Service<T>(Action<ServiceConfigurator<T>> configurar)
        {
            var _configurador = new ServiceConfigurator<T>();
            configurar(_configurador);
            T _servico = default(T);
            Iniciar = h => _configurador.Iniciar(_servico = _configurador.Construir(NomeServico), h);
            Parar = h => _configurador.Parar(_servico, h);
        }

        /// <summary>
        /// These settings are ignored here, since no service is registered; in Topshelf they shape
        /// the installed Windows service.
        /// </summary>
        public void StartAutomatically() { }
        public void RunAsLocalSystem() { }
        public void DependsOnEventLog() { }
        public void SetDescription(string description) { }
        public void SetDisplayName(string name) { }
        public void SetServiceName(string name) { NomeServico = name; }
        public void BeforeInstall(Action<InstallHostSettings> acao) { AntesInstalar = acao; }
        public void AfterInstall(Action<InstallHostSettings> acao) { DepoisInstalar = acao; }
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configurar) { configurar(new ServiceRecoveryConfigurator()); }
        public void OnException(Action<Exception> acao) { AoErro = acao; }
    }

    public static class HostFactory
    {
        class ConsoleHost : HostControl
        {
            internal readonly ManualResetEvent Parado = new ManualResetEvent(false);
            internal bool Reiniciar;

            public void Stop() { Parado.Set(); }
            public void Restart() { Reiniciar = true; Parado.Set(); }
        }

        public static int Run(Action<HostConfigurator> configurar)
        {
            var _configuracao = new HostConfigurator();
            configurar(_configuracao);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => _configuracao.AoErro((Exception)e.ExceptionObject);
            string[] _argumentos = Environment.GetCommandLineArgs().Skip(1).ToArray();
            string _comando = _argumentos.FirstOrDefault() ?? "run";

            if (_comando == "install")
            {
                var _settings = new InstallHostSettings { ServiceName = _configuracao.NomeServico };
                _configuracao.AntesInstalar(_settings);
                _configuracao.DepoisInstalar(_settings);
                Console.WriteLine("Serviço " + _configuracao.NomeServico + " instalado.");
                return 0;
            }
            // Uninstall only prints a message: no hooks run and nothing is removed, whereas
            // Topshelf removes the Windows service.
            if (_comando == "uninstall")
            {
                Console.WriteLine("Serviço " + _configuracao.NomeServico + " removido.");
                return 0;
            }

            var _host = new ConsoleHost();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; _host.Stop(); };
            try
            {
                if (!_configuracao.Iniciar(_host))
                    return 1;
            }
            catch (Exception e)
            {
                _configuracao.AoErro(e);
                return 1;
            }
            Console.WriteLine("Serviço " + _configuracao.NomeServico + " em execução; Ctrl+C encerra.");
            _host.Parado.WaitOne();
            _configuracao.Parar(_host);

            if (_host.Reiniciar)
            {
                // Sob o Mono o processo é o próprio mono, que recebe o caminho do executável antes dos argumentos.
                string[] _linha = Type.GetType("Mono.Runtime") == null ? _argumentos : Environment.GetCommandLineArgs();
                Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, string.Join(" ", _linha.Select(a => "\"" + a + "\""))) { UseShellExecute = false });
            }
            return 0;
        }
    }
}
