/*
 * Typed wrapper over a SignalR hub proxy. Each method forwards its arguments to one server hub
 * method and returns the server's typed result; most results are a tuple of a success flag and a
 * message. The proxy, and the connection behind it, are supplied and managed by the caller; this
 * class only invokes.
 */
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Threading.Tasks;

namespace WindowsServiceClient
{
    /// <summary>
    /// Objeto que encapsula as chamadas de método pelo Client para o SignalR Server.
    /// </summary>
    public sealed class SignalRConexaoRetaguardaServerMethods
    {
        private IHubProxy hubProxy;

        public SignalRConexaoRetaguardaServerMethods(IHubProxy HubProxy)
        {
            this.hubProxy = HubProxy;
        }

        #region Métodos de Teste e Registro

        public void Teste()
        {
            // The task returned by Invoke is not awaited, so Teste returns immediately and any
            // server error goes unobserved here.
            hubProxy.Invoke("Echo");
        }

        public async Task<Tuple<bool, string>> UtilizarToken(int Endpoint, Guid Token, Guid IdentificadorEndpoint)
        {
            // This calls the server's "GravarIdentificacaoEndpoint" method, the same method
            // ServiceIPC_Implementation.UtilizarToken calls over its own connection.
            return await hubProxy.Invoke<Tuple<bool, string>>("GravarIdentificacaoEndpoint", Endpoint, Token, IdentificadorEndpoint);
        }

        #endregion

        #region Métodos Gerais

        public async Task<Tuple<bool, string>> Login(int EndPoint, Guid ServerToken, Guid LocalToken)
        {
            return await hubProxy.Invoke<Tuple<bool, string>>("Login", EndPoint, ServerToken, LocalToken);
        }

        #endregion

        #region Upload

        public async Task<Tuple<bool, string>> UploadXml(long Registro, string XML)
        {
            return await hubProxy.Invoke<Tuple<bool, string>>("UploadXml", Registro, XML);
        }

        public async Task<Tuple<bool, string>> UpdateEndpointStatusReplicacoes(bool Sucesso, string Erro, long Registro, string Operacao)
        {
            return await hubProxy.Invoke<Tuple<bool, string>>("UpdateEndpointStatusReplicacoes", Sucesso, Erro, Registro, Operacao);
        }
        #endregion

        #region Download

        /// <summary>
        /// The result is laid out as: call succeeded, document present, record number, then XML or
        /// error message. DownloadXmlService.Run reads it in that order.
        /// </summary>
        public async Task<Tuple<bool, bool, long, string>> DownloadXml()
        {
            return await hubProxy.Invoke<Tuple<bool, bool, long, string>>("DownloadXml");
        }

        public async Task<Tuple<bool, string>> DownloadXML_MarkAsRead(long Registro)
        {
            // Acknowledges the record number returned by DownloadXml after the document has been
            // imported locally.
            return await hubProxy.Invoke<Tuple<bool, string>>("DownloadXML_MarkAsRead", Registro);
        }

        public async Task<Tuple<bool, string>> CanDownloadXML()
        {
            return await hubProxy.Invoke<Tuple<bool, string>>("CanDownloadXML");
        }
        #endregion

        #region Objetos e Métodos para o CallBack

        public async Task<bool> SendClientResponse(Guid Identificador, object Response)
        {
            return await hubProxy.Invoke<bool>("SendClientResponse", Identificador, Response);
        }
        #endregion

    }
}
