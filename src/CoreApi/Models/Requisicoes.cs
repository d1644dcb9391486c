/*
 * One request-log row: Executada text and a boolean Retorno.
 */
namespace CoreApi.Models
{
    public class Requisicoes
    {
        public long Id { get; set; }
        public string Executada { get; set; }
        public bool Retorno { get; set; }
    }
}
