/*
 * Row type for the PARAMETROS entity set of DbLojaEntityModel, a flat set of auto-properties that
 * the Entity Framework fills from mapped columns, with no logic of its own. Most settings are
 * strings. The numeric ones are mostly nullable decimals, with a few nullable ints and a few
 * non-nullable value types. Because the model comes from mapping metadata rather than code-first
 * conventions, each property name and type must match the conceptual model. Any rename or type
 * change here therefore has to be mirrored in that metadata.
 */
namespace WindowsServiceClient
{
    using System;
    
    public class PARAMETROS
    {
        /// <summary>
        /// A nullable decimal keeps a missing value as null instead of turning it into 0, so
        /// readers must check HasValue before using it.
        /// </summary>
        public Nullable<decimal> EMPRESA { get; set; }
        /// <summary>
        /// String settings stay null when the column is null, so code that compares or parses them
        /// has to handle null as well as its expected text.
        /// </summary>
        public string CENTRAL_SERVIDOR { get; set; }
        public string CENTRAL_BANCO { get; set; }
        public string CENTRAL_USUARIO { get; set; }
        public string CENTRAL_SENHA { get; set; }
        public string CONFIRMAR_ITEM { get; set; }
        public string LPT1 { get; set; }
        public string IND_TERAPEUTICA { get; set; }
        public string BUSCA_LIVRE_PRODUTO { get; set; }
        public string DESCONTO_VISIVEL { get; set; }
        public Nullable<decimal> FICHA_DEFAULT { get; set; }
        public string CONVERTER_DESCONTO { get; set; }
        public string MENS_OBS_CLIENTE { get; set; }
        public string TIPO_LEITURA_PRE { get; set; }
        public string TIPO_DECRICAO { get; set; }
        public Nullable<decimal> DIAS_ORCAMENTO { get; set; }
        public string SINAL_PADRAO_ITEM { get; set; }
        public string AUTO_CONFIRMAR_QUANT { get; set; }
        public string VALIDAR_APRAZO { get; set; }
        public string SINAL_PADRAO_TOTAL { get; set; }
        public string BLOQ_PROD_RESTRITOS { get; set; }
        /// <summary>
        /// The nine PROGR_EXEC_nn / PROGR_DESC_nn pairs are separate properties rather than a
        /// collection. Adding a tenth pair means a new property here and a matching entry in the
        /// mapping metadata, and code that walks them must name each one.
        /// </summary>
        public string PROGR_EXEC_01 { get; set; }
        public string PROGR_DESC_01 { get; set; }
        public string PROGR_EXEC_02 { get; set; }
        public string PROGR_DESC_02 { get; set; }
        public string PROGR_EXEC_03 { get; set; }
        public string PROGR_DESC_03 { get; set; }
        public string PROGR_EXEC_04 { get; set; }
        public string PROGR_DESC_04 { get; set; }
        public string PROGR_EXEC_05 { get; set; }
        public string PROGR_DESC_05 { get; set; }
        public string PROGR_EXEC_06 { get; set; }
        public string PROGR_DESC_06 { get; set; }
        public string PROGR_EXEC_07 { get; set; }
        public string PROGR_DESC_07 { get; set; }
        public string PROGR_EXEC_08 { get; set; }
        public string PROGR_DESC_08 { get; set; }
        public string PROGR_EXEC_09 { get; set; }
        public string PROGR_DESC_09 { get; set; }
        public string DESLIGAR_FIM { get; set; }
        public string CANCEL_TEF { get; set; }
        public string DESCONTO_PDV { get; set; }
        public Nullable<decimal> AUTO_FINALIZACAO { get; set; }
        public string CONVENIO_RIGIDO { get; set; }
        public string DEBUG { get; set; }
        public string VALIDAR_PARCELAMENTO_CARTAO { get; set; }
        public Nullable<decimal> COMPROVANTE_CONVENIO { get; set; }
        public string CHEQUE_SERASA { get; set; }
        public string FPOPULAR_ATIVADO { get; set; }
        public string FPOPULAR_USUARIO { get; set; }
        public string FPOPULAR_SENHA { get; set; }
        public string INSCRICAO_FEDERAL { get; set; }
        public string FPOPULAR_WEBSERVICE { get; set; }
        public string PHARMALINK_CNPJ { get; set; }
        public string PHARMALINK_AUTENTICA { get; set; }
        public string PHARMALINK_TERMINAL { get; set; }
        public string EPHARMA_ATIVADO { get; set; }
        public string EPHARMA_ENVIO { get; set; }
        public string EPHARMA_RESPOSTA { get; set; }
        public string VMS_CNPJ { get; set; }
        public string VMS_CAMINHO { get; set; }
        public string TIPO { get; set; }
        public string TAXA_TOTALMENTE_ISENTA { get; set; }
        public string TROCO_TELEVENDAS { get; set; }
        public string MULTIPLAS_FORMAS { get; set; }
        public string REFERENCIA_OBRIGATORIA { get; set; }
        public string PRODUTO_UNICO_PREVENDA { get; set; }
        public string ALTERACAO_PREVENDA { get; set; }
        public string VENDA_ESTOQUE_ZERADO { get; set; }
        public string CONSULTAR_PRODUTO_DESCRICAO { get; set; }
        public string VERSAO { get; set; }
        public Nullable<decimal> SECAO_MEDICAMENTO { get; set; }
        public string PROGRAMA_LEITURA_IMAGEM { get; set; }
        public string HABILITAR_DESCONTO_PRAZO { get; set; }
        public string CONVENIO_SOBREPOE_PRODUTO { get; set; }
        public string COR_FUNDO_PREVENDA { get; set; }
        public string INSCRICAO_ESTADUAL { get; set; }
        public string OBRIGAR_RECEITA_CONTROLADO { get; set; }
        public string VALIDAR_ESTOQUE_CONTROLADO { get; set; }
        public string HABILITAR_LIBERACAO_CREDITO { get; set; }
        public string HABILITAR_ABERTURA_MULTIPLA { get; set; }
        public string HABILITAR_DESCONTO_MENSAL { get; set; }
        public string HABILITAR_VENDA_PRODUTO_INATIVO { get; set; }
        public string EXIGIR_SENHA { get; set; }
        public string TRAVAR_CPF_TELEVENDA { get; set; }
        public string TELEVENDAS_ESTOQUE_POLO { get; set; }
        /// <summary>
        /// Mixed-case names such as Unidade_Unica_Controlado must stay exactly as they are, because
        /// the mapping matches properties by name.
        /// </summary>
        public string Unidade_Unica_Controlado { get; set; }
        public string ESTADO { get; set; }
        public string Identificar_PBM_Abertura { get; set; }
        public string VIDALINK_ENVIO { get; set; }
        public string VIDALINK_RESPOSTA { get; set; }
        public string PREVSAUDE_ENVIO { get; set; }
        public string PREVSAUDE_RESPOSTA { get; set; }
        public string MARKA_LOGIN { get; set; }
        public string MARKA_SENHA { get; set; }
        public string MARKA_IDLOJA { get; set; }
        public string MARKA_IDCLIENTE { get; set; }
        public string MARKA_ATIVADO { get; set; }
        public Nullable<decimal> MARKA_MINIMO_RESGATE { get; set; }
        public Nullable<decimal> PERCENTUAL_MINIMO_FATURAMENTO { get; set; }
        public Nullable<decimal> OBJETO_CONTROLE_REEMBOLSO { get; set; }
        public Nullable<decimal> CLASSIF_FINANCEIRA_REEMBOLSO { get; set; }
        public string OBRIGAR_LOTE_VALIDADE { get; set; }
        public string PERMITIR_CONSULTAR_ESTOQUE_REDE { get; set; }
        public Nullable<decimal> GARANTIDOR_PADRAO { get; set; }
        public Nullable<decimal> DIAS_SEM_SINCRONISMO { get; set; }
        public Nullable<decimal> QUANTIDADE_NINIMA_VENDA { get; set; }
        public Nullable<decimal> VERSAO_BD { get; set; }
        public string OBRIGAR_CLIENTE_USO_CONTINUO { get; set; }
        public string CIDADE { get; set; }
        public string HABILITAR_TELA_CHEQUE { get; set; }
        public string FCARD_ENV { get; set; }
        public string FCARD_REC { get; set; }
        public string FCARD_TEF { get; set; }
        public string FCARD_LOG { get; set; }
        /// <summary>
        /// This is a non-nullable decimal, unlike the Nullable&lt;decimal&gt; members. A new
        /// instance holds 0, and materializing a row whose column is null fails instead of yielding
        /// null.
        /// </summary>
        public decimal DIAS_BLOQUEIO_DATA_RECEITA { get; set; }
        public string EPHARMA_TEF { get; set; }
        public string IP_CLISITEF { get; set; }
        public string LOJA_SITEF { get; set; }
        public string TERMINAL_SITEF { get; set; }
        public string QUANTIDADE_UNICA_CONTROLADO { get; set; }
        public string ACIONAR_ESTOQUE_REDE_AUTO { get; set; }
        public string PERMITIR_ORCAMENTO { get; set; }
        public string TELEVENDA_POLO { get; set; }
        public string BOLETO_EMAIL_OBRIGATORIO { get; set; }
        public string QTD_PRODUTOS_LINHA_MAIOR_UM { get; set; }
        public string COR_LINHA_CONTROLADO { get; set; }
        public string Representante_Legal_Empresa { get; set; }
        public string COR_LINHA_PBM { get; set; }
        public string CENTRAL_DICIONARIO { get; set; }
        public string OBRIGAR_ENDERECO_CLOSEUP { get; set; }
        public Nullable<decimal> DIAS_CAMPOS_DATA_RECEITA { get; set; }
        public string IMS_OBRIGAR_DADOS_ENDERECO { get; set; }
        public string DADOS_COMPRADOR_AUTOMATICO { get; set; }
        public string SOLICITACAO_UNICA_SENHA { get; set; }
        public string PERMITIR_DESCONTO_INFERIOR_PADRAO { get; set; }
        public string IMPRIMIR_ETIQUETA { get; set; }
        public string IMPRESSORA_ETIQUETA { get; set; }
        public string HAB_BIP_ETIQUETAS_LOTE_VALIDADE { get; set; }
        public string CONDICAO_COMPLETA_BALCAO { get; set; }
        public string HABILITAR_CONSULTA_GRADE { get; set; }
        public string CONTROLE_CREDITO { get; set; }
        public string ARQUIVO_MODELO_NOVO_PBM { get; set; }
        public string PBM_MODELO_UNIFICADO { get; set; }
        public Nullable<decimal> FARMASEG_FORNECEDOR { get; set; }
        public string FARMASEG_ESTABELECIMENTO { get; set; }
        public string DESCONTO_GRUPO_SOBREPOR_PRODUTO { get; set; }
        public string CONSULTA_ESTOQUE_SALDO_NUMERICO { get; set; }
        public string INSERIR_CLIENTE { get; set; }
        public string EDITAR_CLIENTE { get; set; }
        public string VALIDACAO_QTD_FP_FPOPULAR { get; set; }
        /// <summary>
        /// Also a non-nullable decimal, with the same 0 default and the same failure on a null
        /// column as DIAS_BLOQUEIO_DATA_RECEITA.
        /// </summary>
        public decimal MARKA_CARTAO_TAMANHO { get; set; }
        public string SOLICITAR_SENHA_CAD_CLIENTES { get; set; }
        public string VMS_ENVIO { get; set; }
        public string VMS_RESPOSTA { get; set; }
        public string PRODUTO_SOBREPOE_DESCONTO_CONVENIO { get; set; }
        public string COR_LINHA_SUBSTITUTOS { get; set; }
        public string COR_LINHA_CORRELATOS { get; set; }
        public string BLOQUEAR_VERSAO_DESATUALIZADA { get; set; }
        public string VALIDAR_CONTROLADO_TELEVENDA { get; set; }
        public string GRAVAR_MEDICO_ONLINE_RECEITA { get; set; }
        public string ATACADO { get; set; }
        public string HABILITAR_CHAVE_TELEVENDAS { get; set; }
        public string DIRETORIO_RETORNO_SOFTPHONE { get; set; }
        public string ARQUIVO_RETORNO_SOFTPHONE { get; set; }
        public string HABILITAR_NFCE_VALIDACAO_PRODUTO { get; set; }
        public string HABILITAR_TELEVENDAS_BALCAO { get; set; }
        public string PERMITIR_ALTERAR_FRETE { get; set; }
        public string WS_FARMASEG { get; set; }
        public string PERMITIR_ALTERAR_DESCONTO_CP { get; set; }
        public Nullable<decimal> LIMITE_DESCONTO_MES { get; set; }
        public string CONTROLAR_BLOQUEIO_CLIENTE_IDENTIFICADO { get; set; }
        public string PERMITIR_ATERAR_PJ { get; set; }
        public string COR_PRODUTO_DESCONTO { get; set; }
        public string MOSTRAR_TELA_DESCONTO_PROGRESSIVO { get; set; }
        public string HABILITAR_ALTERACAO_DESCONTO_QTDE_PROMOCAO { get; set; }
        public string OBRIGAR_DIGITACAO_DADOS_CHEQUE { get; set; }
        public string OBRIGAR_LOTE_VALIDADE_CLINICA { get; set; }
        public string CP_DESCONTO_APENAS_TIPO_DESCONTO { get; set; }
        public Nullable<decimal> PRAZO_DEVOLUCAO_DIAS { get; set; }
        public string HABILITAR_DESCONTO_PROGRESSIVO { get; set; }
        public string TELEVENDA_POLO_IDENTITY_9DIGITOS { get; set; }
        public string OBRIGAR_TIPO_ENTREGA { get; set; }
        /// <summary>
        /// This is Nullable&lt;int&gt; rather than decimal, so its mapped column type differs from
        /// the decimal-backed numeric settings. The metadata must declare an int-compatible type
        /// here or materialization fails.
        /// </summary>
        public Nullable<int> TAMANHO_FONTE_NAO_FISCAL { get; set; }
        public Nullable<int> ALTURA_LINHA_NAO_FISCAL { get; set; }
        public string OBRIGAR_CONDICAO_PAGAMENTO { get; set; }
        public string OBRIGAR_RECEITA_TODOS_PRODUTOS { get; set; }
        public string SOLICITAR_SENHA_SUPERVISOR_ALTERACAO_FRETE { get; set; }
        public string BLOQUEAR_RESGATE_PREVENDA_OUTRO_VENDEDOR { get; set; }
        public string VINCULAR_CLIENTE_CARTAO { get; set; }
        public string REINICIAR_CHAVE_PREVENDA { get; set; }
        public string HABILITAR_CONVENIO_FARMAPONTE { get; set; }
        public string PERMITIR_ALTERACAO_CADASTRO { get; set; }
        public string WEBSERVICE_FARMASEG { get; set; }
        /// <summary>
        /// Another Nullable&lt;int&gt;, read as int? with no decimal conversion needed.
        /// </summary>
        public Nullable<int> INTEGRADOR_FEDERALWEB { get; set; }
        public string WS_CONVENIO { get; set; }
        public string WS_FIDELIDADE { get; set; }
        public string TIPO_DESCONTO_PADRAO { get; set; }
        public string TIPO_DESCONTO_PROGRESSIVO { get; set; }
        public string TIPO_DESCONTO_CONVENIO { get; set; }
        public string TIPO_DESCONTO_CARTAO_PROPRIO { get; set; }
        public string TIPO_DESCONTO_MAXIMO { get; set; }
        public string HABILITAR_LOG_CHAMADAS_WS { get; set; }
        public string SENHA_BIOMETRIA { get; set; }
        public string SENHA_PREVENDA { get; set; }
        public string DADOS_CLIENTE_AUTOMATICO_FP { get; set; }
        public string TELEFONE_OBRIGATORIO { get; set; }
        public string RESTRINGIR_VENDA_MANIPULADO { get; set; }
        public string EMAIL_SMTP { get; set; }
        /// <summary>
        /// A null here means no value was stored, which is distinct from a stored 0.
        /// </summary>
        public Nullable<int> EMAIL_PORTA { get; set; }
        public string EMAIL_USUARIO { get; set; }
        public string EMAIL_USUARIO_SENHA { get; set; }
        public string EMAIL_NOME { get; set; }
        public string EMAIL_ORIGEM { get; set; }
        public string ENVIAR_EMAIL_ORCAMENTO { get; set; }
        public Nullable<int> EMAIL_ORCAMENTO_CODIGO { get; set; }
        public string EXIGIR_SENHA_DESCONTO_GRUPO { get; set; }
        public string INTEGRACAO_DEGRAUS { get; set; }
        public string DEGRAUS_WEB_SERVICE { get; set; }
        public string DEGRAUS_USUARIO { get; set; }
        public string DEGRAUS_SENHA { get; set; }
        public string DEGRAUS_ATIVO { get; set; }
        public string CONVENIO_WS_ATIVO { get; set; }
        public string CONVENIO_WS_CONSULTA { get; set; }
        public string CONVENIO_WS_BAIXA { get; set; }
        public string EDITAR_CLIENTE_CONVENIO { get; set; }
        public string ESTOQUE_WS_ATIVO { get; set; }
        public string ESTOQUE_WS_CONSULTA { get; set; }
        public string PBM_GLOBAL_SAUDE_ATIVADO { get; set; }
        public string PBM_GLOBAL_SAUDE_WEBSERVICE_AUTORIZACAO { get; set; }
        public string PBM_GLOBAL_SAUDE_WEBSERVICE_VENDA { get; set; }
        public string PBM_GLOBAL_SAUDE_USUARIO { get; set; }
        public string PBM_GLOBAL_SAUDE_SENHA { get; set; }
        public string PBM_GLOBAL_SAUDE_ID { get; set; }
        public string CONSULTA_PRODUTOS_LV { get; set; }
        public string CONSULTA_PRODUTOS_LV_PREFIXO { get; set; }
        /// <summary>
        /// A plain int: it defaults to 0 and, like the non-nullable decimals, cannot hold a null
        /// column value.
        /// </summary>
        public int DIAS_VENCIMENTO_PRODUTO { get; set; }
        public string TIPO_DESCONTO_VALIDADE { get; set; }
        public string EXIBIR_MENSAGEM_PBM_SELECAO_PRODUTO { get; set; }
        public string MENSAGEM_PBM_SELECAO_PRODUTO { get; set; }
        public string HABILITAR_FIDELIZE { get; set; }
        public string FIDELIZE_WS { get; set; }
        public string FIDELIZE_USUARIO { get; set; }
        public string FIDELIZE_SENHA { get; set; }
        public string BLOQUEAR_DESCONTO_CLIENTE_NAO_IDENTIFICADO { get; set; }
        public string HABILITAR_ENCOMENDA { get; set; }
        /// <summary>
        /// A non-nullable decimal with the same 0 default and null-column failure as the other
        /// non-nullable members.
        /// </summary>
        public decimal MINIMO_ENCOMENDA_SINAL { get; set; }
        public Nullable<decimal> DEGRAUS_STATUS_PREVENDA { get; set; }
        public Nullable<decimal> QUANTIDADE_DIAS_HISTORICO { get; set; }

        /// <summary>
        /// The Entity Framework needs this public parameterless constructor to create instances
        /// during materialization. It leaves every property at its default: null for strings and
        /// nullable types, 0 for the rest.
        /// </summary>
        public PARAMETROS()
        {
        }
    }
}
