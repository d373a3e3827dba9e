/*
 * One SOLDEVEL_UPLOAD row as mapped by the entity model; the sync code reads REGISTRO, CONTEUDO,
 * ENVIADO and ENDPOINT.
 */
namespace WindowsServiceClient
{
    using System;
    
    public class SOLDEVEL_UPLOAD
    {
        public decimal REGISTRO { get; set; }
        public System.DateTime DATA_HORA { get; set; }
        public string BANCO_DE_DADOS { get; set; }
        public string ORIGEM { get; set; }
        public string DESTINO { get; set; }
        public string CONTEUDO { get; set; }
        public string ENVIADO { get; set; }
        public decimal ENDPOINT { get; set; }
    }
}
