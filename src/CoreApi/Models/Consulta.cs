/*
 * Holds one product lookup result: code, description, price and stock. Each is a private field
 * exposed through a read-write property, and the constructor assigns all four through those
 * properties.
 */
namespace CoreApi.Models
{
    public class Consulta
    {
        private string codigo;
        private string descricao;
        private decimal preco;
        private decimal estoque;


        public Consulta(string codigo, string descricao, decimal preco, decimal estoque)
        {
            this.Codigo = codigo;
            this.Descricao = descricao;
            this.Preco = preco;
            this.Estoque = estoque;
        }

        public string Codigo { get => codigo; set => codigo = value; }
        public string Descricao { get => descricao; set => descricao = value; }
        public decimal Preco { get => preco; set => preco = value; }
        public decimal Estoque { get => estoque; set => estoque = value; }

    }

}
