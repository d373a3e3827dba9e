/*
 * Keeps a SignalR hub connection to a configured URL open and reconnects it after failures.
 * Initialize builds the HubConnection and proxy, adds the subclass's headers, wires the Closed,
 * StateChanged and Error handlers, lets the subclass bind hub callbacks, wraps the proxy in a
 * TServer, and then starts a reconnect timer. When the timer fires it stops itself and, unless
 * terminated, starts the connection on a worker task. A faulted start or a Closed event re-arms
 * the timer with a longer interval, so retries continue until Terminate stops both the timer and
 * the connection.
 */
using AutomaticUpdater;
using LogServiceLibrary;
using Microsoft.AspNet.SignalR.Client;
using Nini.Config;
using SharedUtils;
using SharedWindowsServicesUtilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ConnectionState = Microsoft.AspNet.SignalR.Client.ConnectionState;

namespace WindowsServiceClient
{
    public abstract class ClientAlwaysConnectedSignalR<TServer> : InitializableLifeCycleObject  
    {
        /// <summary>
        /// Used as a one-shot timer: the Elapsed handler stops it before trying, so only a failed
        /// start or a Closed event starts it again.
        /// </summary>
        System.Timers.Timer _timerReconnectRetaguarda;
        HubConnection _hubConnSignalR;
        IHubProxy _hubProxySignalR;

        /// <summary>
        /// Built by the factory passed to Initialize from the hub proxy; subclasses call the server
        /// through it.
        /// </summary>
        TServer server;
        string urlRetaguarda;
        public ConnectionState StatusConexao_Current
        {
            get
            {
                // Before Initialize the connection field is still null, so this check keeps State
                // from being read on it.
                if (!this.Initialized)
                    return ConnectionState.Disconnected;
                return _hubConnSignalR.State;
            }
        }
        public event Action<StateChange> StateChanged;
        public TServer Server
        {
            get
            {
                return server;
            }
            internal set
            {
                server = value;
            }
        }
        protected IHubProxy HubProxySignalR
        {
            get
            {
                return _hubProxySignalR;
            }
            private set
            {
                _hubProxySignalR = value;
            }
        }
        protected HubConnection HubConnSignalR
        {
            get
            {
                return _hubConnSignalR;
            }
            private set
            {
                _hubConnSignalR = value;
            }
        }
        /// <summary>
        /// Delay between attempts in seconds; it is multiplied by 1000 into the timer interval in
        /// milliseconds, so 30 becomes 30000.
        /// </summary>
        private int segundosDescansoEntreReconexao = 30;
        string _ql = Environment.NewLine;
        SharedUtils.AssemblyInfoHelper _assemblyHelper = new AssemblyInfoHelper(System.Reflection.Assembly.GetEntryAssembly());

        public ClientAlwaysConnectedSignalR()
        {
            // The first attempt comes one second after Initialize starts the timer; later retries
            // use the longer interval set on failure or close.
            _timerReconnectRetaguarda = new System.Timers.Timer(1000);
            _timerReconnectRetaguarda.Elapsed += _timerReconnectCloudSelnerel_Elapsed;

        }
        /// <summary>
        /// Headers must be added before any Start call so they travel with the connection. The base
        /// Initialize runs last and throws if the object was already initialized or terminated, but
        /// only after the connection and timer have been set up.
        /// </summary>
        public void Initialize(string UrlRetaguarda, string HubName, Func<IHubProxy, TServer> ConstructServerCallMethods)
        {
         
            this.urlRetaguarda = UrlRetaguarda;

            _hubConnSignalR = new HubConnection(urlRetaguarda);

            HubProxySignalR = _hubConnSignalR.CreateHubProxy(HubName);

            foreach (var RequestHeader in GetConnectionHeaders())
            {
                _hubConnSignalR.Headers.Add(new KeyValuePair<string, string>(RequestHeader.Key, RequestHeader.Value));
            }

            _hubConnSignalR.Closed += _hubConnCloudSelnerel_Closed;
            _hubConnSignalR.StateChanged += _hubConnCloudSelnerel_StateChanged;
            _hubConnSignalR.Error += _hubConnCloudSelnerel_Error;

            // Callbacks are registered on the proxy before the timer that triggers the first Start
            // is started below.
            BindCallBackMethods();

            this.Server = ConstructServerCallMethods.Invoke(HubProxySignalR);

            _timerReconnectRetaguarda.Start();

            base.Initialize();
        }
        private async void _timerReconnectCloudSelnerel_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first keeps later ticks from launching overlapping attempts while this one
            // is pending.
            _timerReconnectRetaguarda.Stop();
            LogHelper.Log(LogHelper.LogTarget.File, "Preparando para nova tentativa de conexão com Retaguarda.", LogHelper.LogType.Aviso);
            if (!this.Terminated)
            {
                LogHelper.Log(LogHelper.LogTarget.File, "Inicio de tentativa de reconexão com Retaguarda.", LogHelper.LogType.Aviso);

                // This completes once Start has been called, not when the connection is up; the
                // continuation from ManipulaResultadoHubConnection handles the outcome.
                await StartSignalRConnectionAsync();
            }
        }

        public new void Terminate()
        {
            // The timer and connection are stopped before base.Terminate marks the object
            // terminated.
            StopSignalRConnection();
            base.Terminate();
        }

        public Task InitializeAsync(string UrlRetaguarda, string HubName, Func<IHubProxy, TServer> ConstructServerCallMethods)
        {
            // Runs the synchronous Initialize on a pool task, so its exceptions surface when the
            // returned task is awaited.
            return Task.Factory.StartNew(() => Initialize(UrlRetaguarda, HubName, ConstructServerCallMethods));
        }

        public Task TerminateAsync()
        {
            return Task.Factory.StartNew(() => Terminate());
        }
        void StartSignalRConnection()
        {
            // Start is not waited on here; the continuation logs the result and, on fault,
            // schedules the next attempt.
            _hubConnSignalR.Start().ContinueWith(ManipulaResultadoHubConnection());
        }

        void StopSignalRConnection()
        {
            _timerReconnectRetaguarda.Stop();

            _hubConnSignalR.Stop();
        }

        Action<Task> ManipulaResultadoHubConnection()
        {
            return task =>
            {
                if (task.IsFaulted)
                {
                    LogHelper.Log(LogHelper.LogTarget.File, "Erro ao conectar no Retaguarda."
                                                                + _ql + task.Exception.GetBaseException().Message
                                                                + _ql + task.Exception.GetBaseException().InnerException, LogHelper.LogType.Erro);

                    // After a failed start the retry waits segundosDescansoEntreReconexao seconds
                    // instead of the initial one second.
                    _timerReconnectRetaguarda.Interval = 1000 * segundosDescansoEntreReconexao;

                    _timerReconnectRetaguarda.Start();

                }
                else
                {
                    LogHelper.Log(LogHelper.LogTarget.File, "Conectado com sucesso ao Retaguarda.", LogHelper.LogType.Aviso);
                }
            };
        }
        private void _hubConnCloudSelnerel_Error(Exception obj)
        {
            // This handler only logs; reconnection is driven by Closed and by failed starts.
            var _currentState = HubConnSignalR.State.ToString();

            LogHelper.Log(LogHelper.LogTarget.File, "Erro reportado pelo conexão com Retaguarda Selnerel.(Status:" + _currentState + ")" + _ql + obj.Message, LogHelper.LogType.Erro);
        }

        private void _hubConnCloudSelnerel_StateChanged(StateChange obj)
        {
            // Subscribers are notified before the log entry; with no subscribers the
            // null-conditional call does nothing.
            this.StateChanged?.Invoke(obj);
            LogHelper.Log(LogHelper.LogTarget.File, "Status de Conexão com Retaguarda Selnerel alterado de '" + obj.OldState + "' para '" + obj.NewState + "'.", LogHelper.LogType.Aviso);
        }

        private void _hubConnCloudSelnerel_Closed()
        {
            // Once Terminated is true, a close schedules no further attempt.
            if (!this.Terminated)
            {
                LogHelper.Log(LogHelper.LogTarget.File, "Conexão com Retaguarda Fechada, aguardando para reconexão Retaguarda.", LogHelper.LogType.Informacao);

                _timerReconnectRetaguarda.Interval = 1000 * segundosDescansoEntreReconexao;

                _timerReconnectRetaguarda.Start();

            }
        }
        /// <summary>
        /// Subclasses register their hub callbacks on HubProxySignalR here; Initialize calls it
        /// before the first connection attempt.
        /// </summary>
        protected abstract void BindCallBackMethods();
        /// <summary>
        /// Each key and value pair becomes an HTTP header sent with the connection.
        /// </summary>
        protected abstract Dictionary<string, string> GetConnectionHeaders();

        #region AsyncProxy

        Task StartSignalRConnectionAsync()
        {
            return Task.Factory.StartNew(() => StartSignalRConnection());
        }

        Task StopSignalRConnectionAsync()
        {
            return Task.Factory.StartNew(() => StopSignalRConnection());
        }
        #endregion
    }
}
