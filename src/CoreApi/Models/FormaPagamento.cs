/*
 * Loads the payment methods whose ids are listed in Program.AppConfiguration.FormaPagamentos. They
 * come from TB_FINALIZADORAS when Sistema is 1 or 3, and from PDVFIN otherwise. ReadAllAsync maps
 * each row's id and name into an instance and disposes the reader while the connection is still
 * open.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Generic;
using System.Data;
using CoreApi.Connector;
using System.Threading.Tasks;
using System.Data.Common;

namespace CoreApi.Models
{
    public class FormaPagamento
    {
        public FormaPagamento()
        {

        }

        public FormaPagamento(int id, string nome)
        {
            Id = id;
            Nome = nome;
        }

        public int Id { set; get; }

        public string Nome { set; get; }

        public async Task<IEnumerable<FormaPagamento>> CarregaFormaPagamentos()
        {
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                    {
                        // FormaPagamentos is inserted verbatim into the IN list, so it must be a
                        // comma-separated list of ids. For example, "1,3,5" gives IN (1,3,5). Rows
                        // are returned in id order.
                        cmdFb.CommandText = "SELECT FIN_ID,FIN_NOME FROM TB_FINALIZADORAS WHERE FIN_ID IN (" + Program.AppConfiguration.FormaPagamentos + ") ORDER BY FIN_ID";
                    }
                    else
                    {
                        cmdFb.CommandText = "SELECT FINCODIG,FINNOME FROM PDVFIN WHERE FINCODIG IN (" + Program.AppConfiguration.FormaPagamentos + ") ORDER BY FINCODIG";
                    }

                    cmdFb.CommandType = CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;

                    conn.fbConnection.Open();

                    return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
                }
            }
        }

        /// <summary>
        /// Reads column 0 as int and column 1 as string, with no null handling. A query with no
        /// rows gives an empty list.
        /// </summary>
        private async Task<List<FormaPagamento>> ReadAllAsync(DbDataReader reader)
        {
            var FormaPagamentos = new List<FormaPagamento>();

            using (reader)
            {
                while (await reader.ReadAsync())
                {
                    FormaPagamentos.Add(new FormaPagamento(
                        await reader.GetFieldValueAsync<int>(0),
                        await reader.GetFieldValueAsync<string>(1)
                        ));
                }
            };
            return FormaPagamentos;
        }

    }
}
