/*
 * A singleton client that answers requests the server pushes over the hub. The connection headers
 * carry the endpoint number and two tokens from the "Identity" config. On "SendOneXmlToServer" it
 * takes the oldest unsent SOLDEVEL_UPLOAD row, marks it through a stored procedure inside a
 * transaction, uploads it through Server, commits only if the server accepts, and always reports
 * the outcome under the request's identifier. On "ReceiveOneXmlFromServer" it turns the received
 * XML into T-SQL commands, runs them in a transaction, reports the result, and commits only when
 * both the commands and the report succeed. Both XML paths first compare the endpoint with the
 * configured one.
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
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;

namespace WindowsServiceClient
{
    public sealed class ConexaoRealTimeRetaguarda : ClientAlwaysConnectedSignalR<SignalRConexaoRetaguardaServerMethods>
    {
        /// <summary>
        /// The private constructor leaves Nested.instance, reached through Instance, as the only
        /// instance.
        /// </summary>
        private ConexaoRealTimeRetaguarda()
        {

        }

        protected override void BindCallBackMethods()
        {
            // The name strings must match what the server invokes; the arguments bind by position
            // to the generic type list, e.g. int, string, int, Guid for ReceiveOneXmlFromServer.
            HubProxySignalR.On("Print", () => Print());
            HubProxySignalR.On<string>("ForceClientDisconnect", async x => await ForceClientDisconnect(x));
            HubProxySignalR.On<int, Guid>("SendOneXmlToServer", async (timeforresponse, identificador) => await SendOneXmlToServer(timeforresponse, identificador));
            HubProxySignalR.On<int, string, int, Guid>("ReceiveOneXmlFromServer", async (Endpoint, Xml, timeforresponse, identificador) => await ReceiveOneXmlFromServer(Endpoint, Xml, timeforresponse, identificador));
        }

        protected override Dictionary<string, string> GetConnectionHeaders()
        {
            Dictionary<String, String> RequestHeaders = new Dictionary<String, String>();

            // These values come from the "Identity" config that ConnectedService.Start merges from
            // the registry, so that config must be loaded before Initialize runs.
            var _endpoint = ConnectedService.serviceConfig.Configs["Identity"].GetInt("Endpoint");
            // A token that is missing or fails to parse is still sent, as the default Guid text,
            // instead of stopping the header build.
            Guid guidServerToken; Guid.TryParse(ConnectedService.serviceConfig.Configs["Identity"].GetString("ServerToken"), out guidServerToken);
            Guid guidLocalToken; Guid.TryParse(ConnectedService.serviceConfig.Configs["Identity"].GetString("LocalToken"), out guidLocalToken);

            RequestHeaders.Add("Endpoint", _endpoint.ToString());
            RequestHeaders.Add("ServerToken", guidServerToken.ToString());
            RequestHeaders.Add("LocalToken", guidLocalToken.ToString());

            return RequestHeaders;
        }

        private void Print()
        {


        }
        private Task ForceClientDisconnect(string Message)
        {
            return Task.Run(() =>
            {
                // While the object is not terminated, the base class's Closed handler re-arms the
                // reconnect timer, so this disconnect is temporary.
                this.HubConnSignalR.Stop();
                LogHelper.Log(LogHelper.LogTarget.File, "Desconexão Solicitada pelo Servidor." + Environment.NewLine +
                                                                  "Motivo:" + Message
                                                                  , LogHelper.LogType.Informacao);
            });

        }

        async Task SendOneXmlToServer(int TimeForResponse, Guid Identificador)
        {
            XmlPendente xmlPendente = null;
            // These defaults mean that when no row is pending, the server is told of success with
            // registro 0.
            bool _sucessoEnvioXml = true;
            string _msgResultadoFinal = "Não há XML Pendente.";
            long _registro = 0;

            var Endpoint = ConnectedService.serviceConfig.Configs["Identity"].GetInt("Endpoint");
            try
            {
                using (DbEndpointEntityModel DBEndpoint = DbEndpointEntityModel.CreateContext())
                {
                    ((IObjectContextAdapter)DBEndpoint).ObjectContext.CommandTimeout = TimeForResponse;

                    if (GetOnePendingXmlFromDB(DBEndpoint, out xmlPendente))
                    {
                        _registro = xmlPendente.Registro;
                        string Xml = xmlPendente.Xml;

                        // The config value is an int while the column is decimal, and they are
                        // compared numerically. The return still runs the finally block, so the
                        // mismatch is reported and the row stays unsent.
                        if (xmlPendente.Endpoint != Endpoint)
                        {
                            _msgResultadoFinal = "Xml Pendente gerado com valor do campo 'Endpoint' na Tabela SOLDEVEL_UPLOAD diferente do Configurado como Endpoint no Cliente de Sincronização";
                            _sucessoEnvioXml = false;
                            return;
                        }

                        // The procedure call and the upload share one transaction, so the
                        // procedure's change is kept only if the server accepts the XML.
                        using (var tran = DBEndpoint.Database.BeginTransaction())
                        {
                            DBEndpoint.USP_UPD_SOLDEVEL_UPLOAD(xmlPendente.Registro);

                            // The transaction stays open for the whole server round trip.
                            Tuple<bool, string> retConfirmacaoEnvioXml = await Instance.Server.UploadXml(_registro, Xml);

                            if (retConfirmacaoEnvioXml.Item1)
                            {
                                DBEndpoint.SaveChanges();
                                tran.Commit();
                                _sucessoEnvioXml = true;
                                _msgResultadoFinal = "";
                            }
                            else
                            {
                                // On rejection the procedure's change is undone and the server's
                                // message is reported as the result.
                                tran.Rollback();
                                _sucessoEnvioXml = false;
                                _msgResultadoFinal = retConfirmacaoEnvioXml.Item2;
                            }
                        }
                    }
                    else
                    {
                        _msgResultadoFinal = "Não há XML Pendente";
                        _sucessoEnvioXml = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Any database or upload exception becomes a failed report carrying the exception
                // message. Leaving the using block without Commit disposes the transaction, which
                // rolls it back.
                _sucessoEnvioXml = false;
                _msgResultadoFinal = e.Message;
            }
            finally
            {
                bool _confirmacaoServidor;
                try
                {
                    // The report carries three items (success, message, registro), unlike the
                    // two-item reply of ReceiveOneXmlFromServer.
                    _confirmacaoServidor = await Instance.Server.SendClientResponse(Identificador, new Tuple<bool, string, long>(_sucessoEnvioXml, _msgResultadoFinal, _registro));
                }
                catch (Exception ex)
                {
                    _confirmacaoServidor = false;
                    // This message replaces the result only for the log entry below, since the
                    // report has already been attempted.
                    _msgResultadoFinal = ex.Message + Environment.NewLine + ex.InnerException;
                }

                // Only a failed or rejected notification is logged; the upload result itself is
                // not logged here.
                if (!_confirmacaoServidor)
                {
                    LogHelper.Log(LogHelper.LogTarget.File, "Não foi possível notificar o servidor sobre o Envio do XML Pendente.(Registro:" + _registro.ToString() + ")" + Environment.NewLine +
                                                                  _msgResultadoFinal, LogHelper.LogType.Erro);
                }
            }
                
        }

        private bool GetOnePendingXmlFromDB(DbEndpointEntityModel DBEndpoint, out XmlPendente retorno)
        {
 
            bool _temXmlPendente = false;
            retorno = null;
            // The lowest REGISTRO with ENVIADO equal to "N" is chosen; when none exists the method
            // returns false and leaves retorno null.
            var _xmlPendente = DBEndpoint.SOLDEVEL_UPLOAD.Where(e => e.ENVIADO == "N").OrderBy(o => o.REGISTRO).FirstOrDefault();

            if (_xmlPendente != null)
            {
                _temXmlPendente = true;
            }
            if (_temXmlPendente)
            {
                retorno = new XmlPendente() { Registro = Convert.ToInt64(_xmlPendente.REGISTRO), Xml = _xmlPendente.CONTEUDO, Endpoint = _xmlPendente.ENDPOINT };
            }

            return _temXmlPendente;
        }

        /// <summary>
        /// A detached copy of the chosen row that stays usable after the query, holding only the
        /// fields the upload needs.
        /// </summary>
        private class XmlPendente
        {
            public long Registro { get; set; }
            public string Xml { get; set; }
            public decimal Endpoint { get; set; }
        }

        private class Nested
        {
            /// <summary>
            /// The explicit static constructor makes the instance be created on the first access to
            /// Instance instead of earlier.
            /// </summary>
            static Nested()
            {
            }

            internal static readonly ConexaoRealTimeRetaguarda instance = new ConexaoRealTimeRetaguarda();
        }

        public static ConexaoRealTimeRetaguarda Instance
        {
            get { return Nested.instance; }
        }

        async Task ReceiveOneXmlFromServer(int Endpoint, string Xml, int TimeForResponse, Guid Identificador)
        {
            bool sucesso = false;
            string msgRetorno = "Xml Não Processado";
            bool _retornoConfirmacaoRecebimentoXML = false;

            //Transforma o Documento XML em objeto apropriado para a Gravação no BD
            SqlXml Xml_Transacao = new SqlXml(new XmlTextReader(Xml, XmlNodeType.Document, null) { DtdProcessing = DtdProcessing.Prohibit });

            // On a mismatch the failure is reported and the database is not touched.
            if (ConnectedService.serviceConfig.Configs["Identity"].GetInt("Endpoint") != Endpoint)
            {
                sucesso = false;
                msgRetorno = "Endpoint configurada no Synch diferente do Xml Recebido.";

                try
                {
                    await Instance.Server.SendClientResponse(Identificador, new Tuple<bool, string>(sucesso, msgRetorno));
                }
                catch (Exception ex)
                {
                    LogHelper.Log(LogHelper.LogTarget.File, "Não foi possível notificar o servidor sobre o Recebimento do XML." + Environment.NewLine + ex.Message, LogHelper.LogType.Erro);
                }
            }
            else
            {
                using (DbEndpointEntityModel dbEndpoint = DbEndpointEntityModel.CreateContext())
                {
                    ((IObjectContextAdapter)dbEndpoint).ObjectContext.CommandTimeout = TimeForResponse;

                    using (var dbContextTransaction = dbEndpoint.Database.BeginTransaction())
                    {
                        // The commands run inside the transaction; nothing is kept unless it is
                        // committed below.
                        sucesso = SetOneXmlDownloadToDB(Xml_Transacao, dbEndpoint, out msgRetorno);

                        try
                        {
                            _retornoConfirmacaoRecebimentoXML = await Instance.Server.SendClientResponse(Identificador, new Tuple<bool, string>(sucesso, msgRetorno));

                        }
                        catch (Exception ex)
                        {
                            LogHelper.Log(LogHelper.LogTarget.File, "Não foi possível notificar o servidor sobre o Recebimento do XML." + Environment.NewLine + ex.Message, LogHelper.LogType.Erro);
                        }
                        finally
                        {
                            // A commit needs both local success and a true confirmation from the
                            // server, so commands that ran cleanly are still rolled back if the
                            // report failed or the server returned false.
                            if (sucesso && _retornoConfirmacaoRecebimentoXML)
                            {
                                dbEndpoint.SaveChanges();
                                dbContextTransaction.Commit();
                            }
                            else
                            {
                                dbContextTransaction.Rollback();
                            }
                        }
                    }
                }
            }
        }

        bool SetOneXmlDownloadToDB(SqlXml Xml_Transacao, DbEndpointEntityModel dbEndpoint, out string msgRetorno)
        {
            msgRetorno = "";
            var sucesso = true;
            int numLinha = 0;

            // Item1 is the success flag, Item2 the failure message, Item3 the command list and
            // Item4 the table name used in messages.
            var retConversaoXML = Utilitarios.XmlToSQL(Xml_Transacao);

            if (!retConversaoXML.Item1)
            {
                msgRetorno = retConversaoXML.Item2;
                return false;
            }

            // Commands run in order and stop at the first one that throws or reports more than one
            // affected row. For example, if the third reports 2 rows, the message cites the 3rd
            // line and 2 records, false is returned, and the caller rolls back the first two.
            foreach (var comandoTSQL in retConversaoXML.Item3)
            {
                numLinha++;
                try
                {
                    SqlParameter ROWCOUNT = new SqlParameter("@ROWCOUNT", SqlDbType.Int);
                    ROWCOUNT.Direction = ParameterDirection.Output;

                    dbEndpoint.Database.ExecuteSqlCommand(comandoTSQL, ROWCOUNT);

                    // Zero or one row passes. If a command never sets @ROWCOUNT, converting its
                    // DBNull value throws, and the catch below turns that into a failure.
                    if (Convert.ToInt32(ROWCOUNT.Value) > 1)
                    {
                        msgRetorno = "Ao processar a " + numLinha + "ª linha contida no XML, a operação T-SQL de atualização afetou mais de um registro (" + ROWCOUNT.Value.ToString() + " registros afetados) da tabela " +
                                              "[" + retConversaoXML.Item4 + "] onde o permitido é apenas um, isso ocorre devido a inconsistência na configuração da chave primaria " +
                                              "das tabelas envolvidas na replicação, operação cancelada.";
                        sucesso = false;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    msgRetorno = "Tabela:" + retConversaoXML.Item4 + Environment.NewLine + ex.Message;
                    sucesso = false;
                    break;

                }
            }

            if (sucesso)
            {
                // The empty message left by the loop is replaced only when every command
                // succeeded.
                msgRetorno = "Xml Processado com Sucesso.";
            }


            return sucesso;
        }

    }
}
