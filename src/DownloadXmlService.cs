/*
 * Periodically pulls pending XML documents from the back-office SignalR server and imports them
 * into the local SQL Server database. A single, lazily built instance owns a one-shot timer. Start
 * arms it, and each tick stops it, runs one Run pass to completion, then re-arms it, so passes
 * never overlap. Each Run pass loops while the server reports it delivered a document: it asks
 * CanDownloadXML, fetches with DownloadXml, imports with Utilitarios.XmlToSQL, then acknowledges
 * with DownloadXML_MarkAsRead. Whatever the outcome, the finally block reports the success flag,
 * message and last record number to the server under operation code "D", and then logs the result.
 */
using LogServiceLibrary;
using Microsoft.AspNet.SignalR.Client;
using SharedWindowsServicesUtilities;
using System;
using System.Data.SqlTypes;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;

namespace WindowsServiceClient
{
    public sealed class DownloadXmlService
    {
        /// <summary>
        /// The nested class's static constructor builds the instance the first time Instance is
        /// read, which gives thread-safe lazy creation without locks.
        /// </summary>
        private class Nested
        {
            internal static readonly DownloadXmlService instance;
            static Nested() { instance = new DownloadXmlService(); }
        }

        private Timer timer;

        private DownloadXmlService()
        {
            timer = new Timer();
            // With AutoReset false the timer fires once per Start, so Timer_Elapsed decides when
            // the next tick is scheduled.
            timer.AutoReset = false;
            // The first pass runs 10 seconds after Start; Timer_Elapsed then switches the interval
            // to 30 seconds.
            timer.Interval = 10 * 1000;
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
        }

        public static DownloadXmlService Instance { get { return Nested.instance; } }

        public void Start()
        {
            timer.Start();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            // This blocks the timer thread until the whole pass, including its finally reporting,
            // has finished. The next pass therefore starts 30 seconds after this one ends, not 30
            // seconds after it began.
            Run().Wait();
            timer.Interval = 30 * 1000;
            timer.Start();
        }

        public async Task Run()
        {
            bool _recebeuXml = false;
            string _msgResultadoFinal = "";
            // Holds the record number of the last imported document for the final status report;
            // it stays 0 when nothing was imported.
            long _registro = 0;

            // Starts true so that a pass which finds nothing to download ends as a success.
            bool _recebeuTodosXMLs = true;

            LogHelper.Log(LogHelper.LogTarget.EventLog, "Inicio do Processo de Download.", LogHelper.LogType.Information);
            try
            {
                if (ConexaoRealTimeRetaguarda.Instance.StatusConexao_Current != Microsoft.AspNet.SignalR.Client.ConnectionState.Connected)
                {
                    _recebeuTodosXMLs = false;
                    _msgResultadoFinal = "Servidor Retaguarda não Disponível.";
                    // The return still runs the finally block, which logs this message as an
                    // error; the server status update is skipped there because the connection is
                    // not Connected.
                    return;
                }

                do
                {
                    Tuple<bool, string> _TestCanDownload = await ConexaoRealTimeRetaguarda.Instance.Server.CanDownloadXML();
                    if (_TestCanDownload.Item1)
                    {
                        // The tuple holds: whether the call succeeded, whether a document came
                        // back, that document's record number, and the XML text on success or the
                        // error message on failure.
                        Tuple<bool, bool, long, string> _resultado = await ConexaoRealTimeRetaguarda.Instance.Server.DownloadXml();

                        _recebeuXml = _resultado.Item2;
                        if (_resultado.Item1)
                        {
                            if (_recebeuXml)
                            {
                                _registro = _resultado.Item3;
                                // The document is imported before it is acknowledged, so if the
                                // import throws, the record is not marked as read and the catch
                                // ends the pass as a failure.
                                Utilitarios.XmlToSQL(new SqlXml(new XmlTextReader(_resultado.Item4, XmlNodeType.Document, null)), Utilitarios.GetSQLConnectionString(ConnectedService.serviceConfig, "EndpointSQLServer"), false, true);
                                await ConexaoRealTimeRetaguarda.Instance.Server.DownloadXML_MarkAsRead(_registro);
                            }
                        }
                        else
                        {
                            // The loop condition still reads Item2, assigned above, so this
                            // failure ends the loop only when Item2 is false.
                            _msgResultadoFinal = _resultado.Item4;
                            _recebeuTodosXMLs = false;
                        }
                    }
                    else
                    {
                        // When the server refuses the download, the pass counts as successful and
                        // carries the server's message; clearing _recebeuXml ends the loop.
                        _msgResultadoFinal = _TestCanDownload.Item2;
                        _recebeuTodosXMLs = true;
                        _recebeuXml = false;
                    }
                }
                while (_recebeuXml);   //Ler Todos Os XMLs Pendentes

                //Sai do Ciclo; Todos Os XMLs Foram Lidos se Nenhum Download Falhou
            }
            catch (Exception e)
            {
                _recebeuTodosXMLs = false;
                _msgResultadoFinal = e.Message;
            }
            finally
            {
                LogHelper.LogType _tipoLog;

                if (_recebeuTodosXMLs)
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
                        // "D" marks this report as the download operation; UploadXmlService sends
                        // "U" for the same call.
                        await ConexaoRealTimeRetaguarda.Instance.Server.UpdateEndpointStatusReplicacoes(_recebeuTodosXMLs, _msgResultadoFinal, _registro, "D");
                    }
                    catch (Exception ex)
                    {
                        // A failed status update is logged on its own and does not change the pass
                        // result logged below.
                        LogHelper.Log(LogHelper.LogTarget.EventLog, "Erro ao Atualizar Status Replicação do Servidor Retaguarda." + Environment.NewLine + ex.Message, LogHelper.LogType.Error);
                    }
                }
                #endregion

                LogHelper.Log(LogHelper.LogTarget.EventLog, "Fim do Processo de Download" + Environment.NewLine + "Sucesso:" + _recebeuTodosXMLs.ToString() + Environment.NewLine + "Mensagem:" + _msgResultadoFinal, _tipoLog);
            }
        }
    }
}
