/*
 * Keeps the callback channels of the IPC clients in one list shared by all calls and guarded by
 * locking on that list. A client's Registrar adds its channel once, Desregistrar removes it, and
 * subclasses push to every registered client through InvokeInAllClients.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace WCF_IPC_Library
{
    /// <summary>
    /// Serviço IPC que guarda os callbacks dos clientes registrados.
    /// </summary>
    public abstract class WCFServiceIPCRegistravel<TCallback> : IServiceIPCRegistravel where TCallback : class
    {
        private readonly List<TCallback> clientes = new List<TCallback>();

        public void Registrar()
        {
            TCallback _callback = OperationContext.Current.GetCallbackChannel<TCallback>();
            lock (clientes)
                if (!clientes.Contains(_callback))
                    clientes.Add(_callback);
        }

        public void Desregistrar()
        {
            TCallback _callback = OperationContext.Current.GetCallbackChannel<TCallback>();
            lock (clientes)
                clientes.Remove(_callback);
        }

        /// <summary>
        /// Chama a ação em cada cliente registrado, descartando os que não respondem mais.
        /// </summary>
        protected void InvokeInAllClients(Action<TCallback> Acao)
        {
            lock (clientes)
            {
                // The loop runs over a copy so failing clients can be removed from the list
                // mid-loop. A callback that throws any exception is dropped, and that client must
                // call Registrar again to receive anything.
                foreach (var _cliente in clientes.ToArray())
                {
                    try
                    {
                        Acao(_cliente);
                    }
                    catch (Exception)
                    {
                        clientes.Remove(_cliente);
                    }
                }
            }
        }
    }
}
