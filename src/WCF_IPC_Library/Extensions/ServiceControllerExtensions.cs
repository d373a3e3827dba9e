using System;
using System.Linq;
using System.ServiceProcess;

namespace WCF_IPC_Library.Extensions
{
    public static class ServiceControllerExtensions
    {
        /// <summary>
        /// Verdadeiro quando o serviço com o nome informado está instalado (falso onde não há gerenciador de serviços, como no Mono).
        /// </summary>
        public static bool Instalado(this ServiceController Controlador, string NomeServico)
        {
            try
            {
                return ServiceController.GetServices().Any(s => s.ServiceName == NomeServico);
            }
            catch (NotImplementedException)
            {
                return false;
            }
        }
    }
}
