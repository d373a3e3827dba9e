/*
 * Builds SQL Server connection strings, either from a Nini config section or from explicit values,
 * and tests a connection. It also turns one table's replication XML into T-SQL INSERT, UPDATE and
 * DELETE statements and runs them. The one-argument XmlToSQL only parses the XML and builds text.
 * The four-argument overload runs that text in a single transaction, with an output @ROWCOUNT
 * parameter per statement, and fails when any statement touches more than one row. Names go
 * through Identificador and values through Literal.
 */
using Nini.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Xml;

namespace SharedWindowsServicesUtilities
{
    public static class Utilitarios
    {
        #region Diretório e Conexão SQL Server

        /// <summary>
        /// Diretório onde está o executável do serviço.
        /// </summary>
        public static string ServiceDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Monta a string de conexão a partir das chaves Server, Database, WindowsAuthentication, User e Password da seção.
        /// </summary>
        public static string GetSQLConnectionString(IConfigSource Configuracoes, string Secao)
        {
            IConfig _secao = Configuracoes.Configs[Secao];
            // Convert.ToBoolean accepts only "true" or "false" in any case; a null value gives
            // false and any other text throws FormatException.
            return StringConexao(_secao.GetString("Server"), Convert.ToBoolean(_secao.GetString("WindowsAuthentication")),
                                 _secao.GetString("User"), _secao.GetString("Password"), _secao.GetString("Database"));
        }

        public static Tuple<bool, string> TestaConexaoSQLServer(string Instancia, bool WindowsAuthentication, string Usuario, string Senha, string Catalogo)
        {
            try
            {
                // The string is built inside the try as well, so a bad instance name and a failed
                // login both come back as (false, message). The connection is closed as soon as
                // Open returns.
                using (var _conexao = new SqlConnection(StringConexao(Instancia, WindowsAuthentication, Usuario, Senha, Catalogo)))
                    _conexao.Open();
                return new Tuple<bool, string>(true, "");
            }
            catch (Exception e)
            {
                return new Tuple<bool, string>(false, e.Message);
            }
        }

        static string StringConexao(string Instancia, bool WindowsAuthentication, string Usuario, string Senha, string Catalogo)
        {
            var _builder = new SqlConnectionStringBuilder { DataSource = Instancia, InitialCatalog = Catalogo, IntegratedSecurity = WindowsAuthentication };
            if (!WindowsAuthentication)
            {
                _builder.UserID = Usuario;
                _builder.Password = Senha;
            }
            return _builder.ConnectionString;
        }
        #endregion

        #region XML de Replicação para T-SQL

        /// <summary>
        /// Converte o XML de replicação de uma tabela em comandos T-SQL, um por linha, cada um devolvendo em @ROWCOUNT os registros afetados.
        /// Retorno: sucesso, mensagem, comandos e nome da tabela.
        /// </summary>
        public static Tuple<bool, string, List<string>, string> XmlToSQL(SqlXml Xml)
        {
            var _comandos = new List<string>();
            string _tabela = "";
            try
            {
                var _documento = new XmlDocument();
                _documento.Load(Xml.CreateReader());
                // GetAttribute returns an empty string for a missing attribute, so the check below
                // covers both an absent and a blank Tabela.
                _tabela = _documento.DocumentElement.GetAttribute("Tabela");
                if (_tabela == "")
                    return Tuple.Create(false, "XML sem o nome da tabela (atributo Tabela).", _comandos, _tabela);

                // The expected shape is a root element carrying Tabela, with child Linha elements
                // carrying Operacao. Each Linha holds Campo elements with Nome, an optional
                // Chave="S" and Nulo="S", and the value as text.
                foreach (XmlElement _linha in _documento.DocumentElement.SelectNodes("Linha"))
                {
                    var _campos = _linha.SelectNodes("Campo").Cast<XmlElement>().ToList();
                    var _chaves = _campos.Where(c => c.GetAttribute("Chave") == "S").Select(Igualdade).ToList();
                    string _operacao = _linha.GetAttribute("Operacao");
                    string _comando;

                    // Inserir is tested first, so inserts need no key field and list every Campo,
                    // keys included, in document order.
                    if (_operacao == "Inserir")
                        _comando = "INSERT INTO " + Identificador(_tabela) + " (" + string.Join(", ", _campos.Select(c => Identificador(c.GetAttribute("Nome")))) +
                                   ") VALUES (" + string.Join(", ", _campos.Select(Literal)) + ")";
                    else if (_operacao != "Alterar" && _operacao != "Excluir")
                        return Tuple.Create(false, "Operação desconhecida '" + _operacao + "' na " + (_comandos.Count + 1) + "ª linha do XML.", _comandos, _tabela);
                    else if (_chaves.Count == 0)
                        return Tuple.Create(false, "A " + (_comandos.Count + 1) + "ª linha do XML não tem campo chave.", _comandos, _tabela);
                    else if (_operacao == "Alterar")
                        _comando = "UPDATE " + Identificador(_tabela) + " SET " + string.Join(", ", _campos.Where(c => c.GetAttribute("Chave") != "S").Select(Igualdade)) +
                                   " WHERE " + string.Join(" AND ", _chaves);
                    else
                        _comando = "DELETE FROM " + Identificador(_tabela) + " WHERE " + string.Join(" AND ", _chaves);

                    // @ROWCOUNT is not declared in this text; the executing overload binds it as
                    // an output parameter.
                    _comandos.Add(_comando + "; SET @ROWCOUNT = @@ROWCOUNT;");
                }
                return Tuple.Create(true, "", _comandos, _tabela);
            }
            catch (XmlException e)
            {
                return Tuple.Create(false, e.Message, _comandos, _tabela);
            }
        }

        /// <summary>
        /// Aplica o XML de replicação no banco da string de conexão, numa transação, recusando comando que afete mais de um registro.
        /// SomenteValidar desfaz a transação ao final; LancarExcecaoEmErro lança a falha em vez de devolvê-la no retorno.
        /// </summary>
        public static Tuple<bool, string, List<string>, string> XmlToSQL(SqlXml Xml, string ConnectionString, bool SomenteValidar, bool LancarExcecaoEmErro)
        {
            var _retorno = XmlToSQL(Xml);
            try
            {
                // A parse failure becomes an exception so it takes the same catch path, and obeys
                // the same LancarExcecaoEmErro rule, as a database failure.
                if (!_retorno.Item1)
                    throw new InvalidOperationException(_retorno.Item2);

                using (var _conexao = new SqlConnection(ConnectionString))
                {
                    _conexao.Open();
                    using (var _transacao = _conexao.BeginTransaction())
                    {
                        foreach (var _comandoTSQL in _retorno.Item3)
                        {
                            using (var _comando = new SqlCommand(_comandoTSQL, _conexao, _transacao))
                            {
                                var _rowCount = _comando.Parameters.Add("@ROWCOUNT", SqlDbType.Int);
                                _rowCount.Direction = ParameterDirection.Output;
                                _comando.ExecuteNonQuery();

                                // Alterar and Excluir filter on the key fields, so more than one
                                // affected row means the key does not single out one record.
                                // Throwing before Commit lets disposal of the transaction roll
                                // back every statement already run.
                                if (Convert.ToInt32(_rowCount.Value) > 1)
                                    throw new InvalidOperationException("O comando T-SQL afetou " + _rowCount.Value + " registros da tabela [" + _retorno.Item4 +
                                                                        "] onde o permitido é apenas um (chave primária inconsistente), operação cancelada." + Environment.NewLine + _comandoTSQL);
                            }
                        }

                        // In validation mode every statement still runs, so SQL errors and the
                        // row-count check still surface, but nothing is kept.
                        if (SomenteValidar)
                            _transacao.Rollback();
                        else
                            _transacao.Commit();
                    }
                }
                return _retorno;
            }
            catch (Exception e)
            {
                if (LancarExcecaoEmErro)
                    throw;
                return Tuple.Create(false, e.Message, _retorno.Item3, _retorno.Item4);
            }
        }

        static string Identificador(string Nome)
        {
            // Closing brackets are doubled so a name cannot end the quoting early: a]b becomes
            // [a]]b].
            return "[" + Nome.Replace("]", "]]") + "]";
        }

        static string Literal(XmlElement Campo)
        {
            // Every value is sent as a Unicode string literal and left to SQL Server's implicit
            // conversion to the column type. O'Neil becomes N'O''Neil', and Nulo="S" gives NULL
            // whatever the text.
            return Campo.GetAttribute("Nulo") == "S" ? "NULL" : "N'" + Campo.InnerText.Replace("'", "''") + "'";
        }

        static string Igualdade(XmlElement Campo)
        {
            return Identificador(Campo.GetAttribute("Nome")) + " = " + Literal(Campo);
        }
        #endregion
    }
}
