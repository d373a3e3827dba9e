/*
 * Helpers for checking whether a URL is reachable and for translating SignalR connection states
 * into the enum sent to UI clients over IPC. UrlIsValid sends a HEAD request with a 5-second
 * timeout and returns true only for status codes 100–399; every other outcome, including
 * exceptions, returns false. UrlIsValidAsync runs the same check inside a task.
 */
using System;
using System.Configuration.Install;
using System.Net;
using System.Threading.Tasks;
using WCF_IPC_Library.Extensions;
using WindowsUI_WindowsService_SharedClient.IPC.DTO;

namespace WindowsServiceClient.Util
{
    public class Utilitarios
    {
        public static bool UrlIsValid(string url)
        {
            try
            {
                var httpReq = WebRequest.Create(url) as HttpWebRequest;
                httpReq.Timeout = 5000;
                httpReq.Method = "HEAD";

                // GetResponse throws a WebException with status ProtocolError for 4xx and 5xx
                // responses, so those reach the catch. For example, 200 returns true, while 404
                // throws and returns false.
                var httpRes = httpReq.GetResponse() as HttpWebResponse;
                var statusCode = (int)httpRes.StatusCode;
                httpRes.Close();

                if (statusCode >= 100 && statusCode < 400) //Good requests
                {
                    return true;
                }

                else if (statusCode >= 500 && statusCode <= 510) //Server Errors
                {
                    return false;
                }
            }
            catch (WebException webEx)
            {
                // A protocol error and any other failure, such as a timeout or a name resolution
                // error, both end in false.
                if (webEx.Status == WebExceptionStatus.ProtocolError)
                    return false;
            }

            catch (Exception)
            {
            }

            return false; //statusCode >= 400 - Client errors
        }

        public static Task<bool> UrlIsValidAsync(string url)
        {
            // StartNew runs the blocking request on a thread-pool thread; the task's result is the
            // same bool.
            return Task<bool>.Factory.StartNew(() =>
            {
                return Utilitarios.UrlIsValid(url);
            });

        }

        /// <summary>
        /// Maps each of the four SignalR states to its counterpart in the enum, and any other value
        /// to Desconhecido. Autenticado is never produced here.
        /// </summary>
        public static RetaguardaConnection_State SignalRStateToCloudSelnerelState(Microsoft.AspNet.SignalR.Client.ConnectionState obj)
        {
            WindowsUI_WindowsService_SharedClient.IPC.DTO.RetaguardaConnection_State _retorno = WindowsUI_WindowsService_SharedClient.IPC.DTO.RetaguardaConnection_State.Desconhecido;
            switch (obj)
            {
                case Microsoft.AspNet.SignalR.Client.ConnectionState.Connecting:
                    _retorno = WindowsUI_WindowsService_SharedClient.IPC.DTO.RetaguardaConnection_State.Conectando;
                    break;
                case Microsoft.AspNet.SignalR.Client.ConnectionState.Connected:
                    _retorno = WindowsUI_WindowsService_SharedClient.IPC.DTO.RetaguardaConnection_State.Conectado;
                    break;
                case Microsoft.AspNet.SignalR.Client.ConnectionState.Reconnecting:
                    _retorno = WindowsUI_WindowsService_SharedClient.IPC.DTO.RetaguardaConnection_State.Reconectando;
                    break;
                case Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected:
                    _retorno = WindowsUI_WindowsService_SharedClient.IPC.DTO.RetaguardaConnection_State.Desconectado;
                    break;
                default:
                    _retorno = WindowsUI_WindowsService_SharedClient.IPC.DTO.RetaguardaConnection_State.Desconhecido;
                    break;
            }

            return _retorno;
        }
    }
}
