using System;
using System.ServiceModel;
using WindowsUI_WindowsService_SharedClient.IPC.DTO;

namespace WindowsUI_WindowsService_SharedClient.IPC
{
    /// <summary>
    /// Constantes Usadas Como Parâmetros Para a Execução do WCF Service IPC
    /// </summary>
    static class ConstantesIPC
    {
        /// <summary>
        /// Nome do Windows Service para o qual pertence a comunidação.
        /// </summary>
        public const string NomeWindowsService = "SelnerelSyncClientService";

        /// <summary>
        /// Nome da NamedPipe para listen/comunicação.
        /// </summary>
        public const string NomeNamedPipe = "SelnerelSyncWCFServiceEndpointIPC";

        /// <summary>
        /// Nome do Arquivo de Configuração que Esse Endpoint Tem acesso.
        /// </summary>
        public const string NomeArquivoConfiguracaoServico = @"..\Service\ClientSynchService.config";
    }

    /// <summary>
    /// Interface que representa os pontos de acesso (Métodos) do serviço IPC que deseja ser transmitido.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IServiceIPC_CallBack))]
    public interface IServiceIPC : WCF_IPC_Library.IServiceIPCRegistravel
    {
        
        /// <summary>
        /// Método que Informa Ao Service Que Deseja Parar o Windows Service.
        /// </summary>
        [OperationContract]
        void StopWindowsService();

        /// <summary>
        /// Método que Informa Ao Service Que Deseja ReInicair o Windows Service.
        /// </summary>
        [OperationContract]
        void RestartWindowsService();


        /// <summary>
        /// Returns (success, message) from the SQL Server connection test run inside the service.
        /// </summary>
        [OperationContract]
        Tuple<bool, string> TestDataBaseConnection(string InstanceName, bool WindowsAuthentication, string User, string Password, string Catalog);

        /// <summary>
        /// Item1 is true only when a hub connection to Url reaches Connected. Item2 holds the error
        /// text.
        /// </summary>
        [OperationContract]
        Tuple<bool, string> TestUrl(string Url);

        /// <summary>
        /// The service registers the token with the server over its own connection. Item2 carries
        /// the server or connection message.
        /// </summary>
        [OperationContract]
        Tuple<bool, string> UtilizarToken(int Endpoint, Guid Token, Guid IdentificadorEndpoint);

        /// <summary>
        /// Gives the state of the service's shared back-office connection at the moment of the
        /// call.
        /// </summary>
        [OperationContract]
        RetaguardaConnection_State GetRetaguardaConnection_CurrentState();

    }

    /// <summary>
    /// Interface de Callback que representa os pontos de acesso (Métodos) do cliente.
    /// </summary>
    public interface IServiceIPC_CallBack
    {
        /// <summary>
        /// One-way: the service does not wait for the client. StateChangeData is the (old, new)
        /// pair.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void RetaguardaConnection_StateChanged(Tuple<RetaguardaConnection_State, RetaguardaConnection_State> StateChangeData);
    }
}

namespace WindowsUI_WindowsService_SharedClient.IPC.DTO
{
    #region Enums Gerais

    /// <summary>
    /// Enumerador Usado no WCF IPC para passar o estado do Serviço de Comunicação
    /// </summary>
    public enum WindowsService_State
    {
        Parado,
        Executando
    }

    /// <summary>
    /// Enumerador Usado no WCF IPC para passar o estado do Serviço de Comunicação
    /// </summary>
    public enum RetaguardaConnection_State
    {
        /// <summary>
        /// Desconhecido is the zero value, and it is also what unmapped SignalR states become.
        /// </summary>
        Desconhecido,
        Desconectado,
        Conectando,
        Conectado,
        Reconectando,
        Autenticado
    }
    #endregion

}
