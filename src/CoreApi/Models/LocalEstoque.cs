/*
 * Loads the stock locations of the configured company from EMPRESAS_LOC_ESTOQUE, with their code
 * and description in code order. A timestamped line is written to the console before querying.
 * Only the branch for Sistema other than 1 or 3 sets a query text. ReadAllAsync maps each row by
 * position.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Data;
using CoreApi.Connector;
using System.Threading.Tasks;
using System.Data.Common;

namespace CoreApi.Models
{
    public class LocalEstoque
    {
        public LocalEstoque()
        {

        }

        public LocalEstoque(int id, string nome)
        {
            Id = id;
            Nome = nome;
        }

        public int Id { set; get; }

        public string Nome { get; set; }

        public async Task<IEnumerable<LocalEstoque>> CarregaLocalEstoque()
        {
            // The timestamp includes milliseconds, for example 05/03/2024 14:07:09.123.
            Console.WriteLine($"{DateTime.Now:dd/MM/yyyy HH:mm:ss.fff} [CarregaLocalEstoque] Carregando local de estoque");

            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                    {
                        cmdFb.CommandText = "";
                    }
                    else
                    {
                        cmdFb.CommandText = "SELECT CODILE,DESCRILE FROM EMPRESAS_LOC_ESTOQUE WHERE EMP_CODIGO=@EMP ORDER BY CODILE";
                    }

                    cmdFb.CommandType = System.Data.CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    // The parameters are cleared first, so the command carries only the company id
                    // parameter.
                    cmdFb.Parameters.Clear();
                    cmdFb.Parameters.AddWithValue("@emp", Program.AppConfiguration.Empresa);

                    conn.fbConnection.Open();

                    return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
                }
             }
        }

        /// <summary>
        /// Reads column 0 as int and column 1 as string, with no null handling. A query with no
        /// rows gives an empty list.
        /// </summary>
        private async Task<List<LocalEstoque>> ReadAllAsync(DbDataReader reader)
        {
            var localEstoques = new List<LocalEstoque>();

            using (reader)
            {
                while (await reader.ReadAsync())
                {
                    localEstoques.Add(new LocalEstoque(
                        await reader.GetFieldValueAsync<int>(0),
                        await reader.GetFieldValueAsync<string>(1)
                        ));
                }
            };
            return localEstoques;
        }
    }
}
