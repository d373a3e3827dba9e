using System.ServiceModel;

namespace WCF_IPC_Library
{
    /// <summary>
    /// Operações com que um cliente IPC registra e remove o seu callback no serviço.
    /// </summary>
    [ServiceContract]
    public interface IServiceIPCRegistravel
    {
        [OperationContract]
        void Registrar();

        [OperationContract]
        void Desregistrar();
    }
}
