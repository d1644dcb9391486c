/*
 * Loads payment method items for the payment ids listed in
 * Program.AppConfiguration.FormaPagamentos. When Sistema is 1 or 3, each row of TB_FINALIZADORAS
 * becomes one item. Otherwise item rows are read from PDVFII for the configured company.
 * ReadAllAsync maps the item id, description and parent id by position.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Generic;
using System.Data;
using CoreApi.Connector;
using System.Threading.Tasks;
using System.Data.Common;

namespace CoreApi.Models
{
    public class FormaPagamentoItem
    {
        public FormaPagamentoItem()
        {

        }

        public FormaPagamentoItem(int id, string nome, int idFormaPagamento)
        {
            Id = id;
            Nome = nome;
            IdFormaPagamento = idFormaPagamento;
        }

        public int Id { set; get; }

        public string Nome { set; get; }

        public int IdFormaPagamento { set; get; }

        public async Task<IEnumerable<FormaPagamentoItem>> CarregaItemFormaPagamentos()
        {
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                    {
                        // The item id is the literal 1 for every row, so the ids repeat. FIN_ID,
                        // mapped into IdFormaPagamento, is what tells the rows apart.
                        cmdFb.CommandText = "SELECT 1,FIN_NOME,FIN_ID FROM TB_FINALIZADORAS WHERE FIN_ID IN (" + Program.AppConfiguration.FormaPagamentos + ") ORDER BY FIN_ID";
                    }
                    else
                    {
                        // Filters by the company parameter and by the configured payment id list,
                        // ordered by FINCODIG. Column 2 (FIICODIG) is mapped into
                        // IdFormaPagamento.
                        cmdFb.CommandText = "SELECT FIIITEM,FIIDESCR,FIICODIG FROM PDVFII WHERE EMP_CODIGO = @empresa and FINCODIG IN (" + Program.AppConfiguration.FormaPagamentos + ") ORDER BY FINCODIG";
                    }

                    cmdFb.CommandType = CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    // The parameter is added on both branches, though only the PDVFII query text
                    // contains @empresa.
                    cmdFb.Parameters.AddWithValue("@empresa", Program.AppConfiguration.Empresa);

                    conn.fbConnection.Open();

                    return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
                }
            }
        }

        /// <summary>
        /// Column 0 maps to Id, column 1 to Nome and column 2 to IdFormaPagamento, all read without
        /// null checks. A query with no rows gives an empty list.
        /// </summary>
        private async Task<List<FormaPagamentoItem>> ReadAllAsync(DbDataReader reader)
        {
            var FormaPagamentosItem = new List<FormaPagamentoItem>();

            using (reader)
            {
                while (await reader.ReadAsync())
                {
                    FormaPagamentosItem.Add(new FormaPagamentoItem(
                        await reader.GetFieldValueAsync<int>(0),
                        await reader.GetFieldValueAsync<string>(1),
                        await reader.GetFieldValueAsync<int>(2)
                        ));
                }
            };
            return FormaPagamentosItem;
        }

    }
}
