using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace WCF_IPC_Library
{
    /// <summary>
    /// Hospeda uma instância de serviço WCF IPC em net.pipe://localhost/(nome do pipe).
    /// </summary>
    public abstract class HostWCF_ServiceIPCBase<TContract, TCallback>
    {
        private ServiceHost host;

        protected Task InitializeAsync(object InstanciaServico, string NomeNamedPipe)
        {
            host = new ServiceHost(InstanciaServico, new Uri("net.pipe://localhost"));
            host.AddServiceEndpoint(typeof(TContract), new NetNamedPipeBinding(), NomeNamedPipe);
            return Task.Factory.FromAsync(host.BeginOpen, host.EndOpen, null);
        }

        public void Terminate()
        {
            // The host exists only after InitializeAsync has run.
            host.Close();
        }
    }
}
