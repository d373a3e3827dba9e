/*
 * Periodically sends locally generated XML rows from the SOLDEVEL_UPLOAD table to the back-office
 * server. It uses the same one-shot timer scheme as the download service: the first pass runs 10
 * seconds after Start, and each later pass runs 30 seconds after the previous one ends. A pass
 * checks the connection, then repeatedly takes the oldest unsent row and verifies that its
 * Endpoint matches the configured Identity Endpoint. Inside a database transaction it runs the
 * row's update procedure and uploads the XML, committing only when the server accepts it. The
 * finally block reports the result under operation code "U" and logs it.
 */
using LogServiceLibrary;
using Nini.Config;
using SharedWindowsServicesUtilities;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace WindowsServiceClient
{
    public sealed class UploadXmlService
    {
        private class Nested
        {
            internal static readonly UploadXmlService instance;
            static Nested() { instance = new UploadXmlService(); }
        }

        /// <summary>
        /// A snapshot of one pending row. Endpoint is decimal to match the table column and is
        /// compared against the configured int.
        /// </summary>
        private class XmlPendente
        {
            public long Registro { get; set; }
            public string Xml { get; set; }
            public decimal Endpoint { get; set; }
        }

        private Timer timer;

        private UploadXmlService()
        {
            timer = new Timer();
            timer.AutoReset = false;
            timer.Interval = 10 * 1000;
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
        }

        public static UploadXmlService Instance { get { return Nested.instance; } }

        public void Start()
        {
            timer.Start();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            // This blocks until the pass ends, so the timer is re-armed only afterwards and passes
            // cannot overlap.
            Run().Wait();
            timer.Interval = 30 * 1000;
            timer.Start();
        }

        public async Task Run()
        {
            XmlPendente _xmlPendente = null;

            long _registro = 0;
            // This is read before the try, so an error here leaves Run without either the server
            // status report or the final log.
            int _EndpointConfigSynch = ConnectedService.serviceConfig.Configs["Identity"].GetInt("Endpoint");
            bool _enviouTodosOsXmls = true;
            // This default message survives when every pending row is sent, or when none is
            // pending.
            string _msgResultadoFinal = "Dados Enviados com Sucesso";

            LogHelper.Log(LogHelper.LogTarget.EventLog, "Inicio do Processo de UpLoad.", LogHelper.LogType.Information);

            try
            {
                if (ConexaoRealTimeRetaguarda.Instance.StatusConexao_Current != Microsoft.AspNet.SignalR.Client.ConnectionState.Connected)
                {
                    _enviouTodosOsXmls = false;
                    _msgResultadoFinal = "Servidor Retaguarda não Disponível.";
                    // The return still runs the finally block, which logs the failure; the status
                    // update is skipped there because the connection is not Connected.
                    return;
                }

                using (var DBEndpoint = DbEndpointEntityModel.CreateContext())
                {
                    // The query runs again after each row, and the loop ends as soon as no row
                    // with ENVIADO "N" is found.
                    while (GetOnePendingXML(DBEndpoint, out _xmlPendente))
                    {
                        _registro = _xmlPendente.Registro;
                        string _uploadXML = _xmlPendente.Xml;

                        // A mismatch stops the whole pass at this row, leaving it and every later
                        // row pending.
                        if (_xmlPendente.Endpoint != _EndpointConfigSynch)
                        {
                            _enviouTodosOsXmls = false;
                            _msgResultadoFinal = "Xml Pendente gerado com valor do campo 'Endpoint' na Tabela SOLDEVEL_UPLOAD diferente do Configurado como Endpoint no Client de Sincronização";
                            return;
                        }


                        // The stored procedure's changes and the upload share one transaction. It
                        // is committed only after the server accepts the XML, so a rejected upload
                        // rolls the row's changes back and the row remains a candidate for the
                        // next pass.
                        using (var tran = DBEndpoint.Database.BeginTransaction())
                        {
                            DBEndpoint.USP_UPD_SOLDEVEL_UPLOAD(_xmlPendente.Registro);
                            // The transaction stays open across this network round trip.
                            Tuple<bool, string> _resultado = await ConexaoRealTimeRetaguarda.Instance.Server.UploadXml(_registro, _uploadXML);
                            if (_resultado.Item1)
                            {
                                DBEndpoint.SaveChanges();
                                tran.Commit();
                            }
                            else
                            {
                                _enviouTodosOsXmls = false;
                                _msgResultadoFinal = _resultado.Item2;
                                tran.Rollback();
                                // Leaving the loop disposes the transaction and the context, and
                                // the finally block reports the failure with the server's message.
                                break; //Sai do ciclo porque encontrou um erro ao enviar o XML
                            }
                        }

                    }

                }
            }
            catch (Exception e)
            {
                _enviouTodosOsXmls = false;
                _msgResultadoFinal = e.Message;
            }
            finally
            {
                LogHelper.LogType _tipoLog;

                if (_enviouTodosOsXmls)
                    _tipoLog = LogHelper.LogType.Information;
                else
                    _tipoLog = LogHelper.LogType.Error;

                #region Informa o Servidor que Chegou ao Final
                // The state is checked again because the connection may have dropped during the
                // pass.
                if (ConexaoRealTimeRetaguarda.Instance.StatusConexao_Current == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected)
                {
                    try
                    {
                        // _registro is the last row attempted, or 0 if no row was read; "U" marks
                        // this as the upload operation.
                        await ConexaoRealTimeRetaguarda.Instance.Server.UpdateEndpointStatusReplicacoes(_enviouTodosOsXmls, _msgResultadoFinal, _registro, "U");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Log(LogHelper.LogTarget.EventLog, "Erro ao Atualizar Status Replicação do Servidor Retaguarda." + Environment.NewLine + ex.Message, LogHelper.LogType.Error);
                    }
                }
                #endregion

                LogHelper.Log(LogHelper.LogTarget.EventLog, "Fim do Processo de UpLoad" + Environment.NewLine + "Sucesso:" + _enviouTodosOsXmls.ToString() + Environment.NewLine + "Mensagem:" + _msgResultadoFinal, _tipoLog);

            }
        }
        /// <summary>
        /// Retorna True e a informação do XML quando há pendências, e False informando que não houve pendências.
        /// </summary>
        /// <param name="DBEndpoint"></param>
        /// <returns>Retorno True e a Informação do XML quando encontrar uma pendência. False e nulo quando não houver pendências.</returns>
        bool GetOnePendingXML(DbEndpointEntityModel DBEndpoint, out XmlPendente retorno)
        {
            bool _retorno = false;
            retorno = null;

            // Picks the lowest REGISTRO among unsent rows, so rows go out in record order. For
            // example, if rows 7, 3 and 9 are pending, row 3 is sent first.
            var _primeiroPendente = DBEndpoint.SOLDEVEL_UPLOAD
                                            .Where(e => e.ENVIADO == "N")
                                            .OrderBy(o => o.REGISTRO).FirstOrDefault();

            if (_primeiroPendente != null)
                _retorno = true;

            if (_retorno)
                retorno = new XmlPendente() { Registro = Convert.ToInt64(_primeiroPendente.REGISTRO), Xml = _primeiroPendente.CONTEUDO, Endpoint = _primeiroPendente.ENDPOINT };

            return _retorno;
        }
    }


}
