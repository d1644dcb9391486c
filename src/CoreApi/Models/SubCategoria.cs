/*
 * Loads subcategories from SUBGRUPO, keeping only those whose group in GRUPOS has CMD_APP = 'S',
 * ordered by name. Both loaders work the same way. Each opens its own Conn, sets up a text
 * command, opens the connection and passes the reader to ReadAllAsync, which turns each row into a
 * SubCategoria. The stock-location variant adds a join on EMPRESAS_LOC_EST_GRU. That join keeps
 * only groups linked to the given location for the configured company.
 */
using CoreApi.Connector;

namespace CoreApi.Models
{
    public class SubCategoria
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public int IdCategoria { get; set; }

        /// <summary>
        /// Gives callers an empty instance to call the loaders on; the loaders never read its
        /// fields.
        /// </summary>
        public SubCategoria()
        {
        }

        public SubCategoria(int id, string nome, int idCategoria)
        {
            this.Id = id;
            this.Nome = nome;
            this.IdCategoria = idCategoria;
        }

        public async Task<IEnumerable<SubCategoria>> CarregaSubCategorias()
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaSubCategorias] Carregando subcategorias geral");
            // The return awaits inside both using blocks, so every row is read before the command
            // and the connection are disposed.
            using (var conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                cmdFb.CommandText = @"SELECT S.CODISGR,S.NOMESGR,S.CODIGRU FROM SUBGRUPO S
                                        INNER JOIN GRUPOS G ON G.CODIGRU = S.CODIGRU
                                        WHERE G.CMD_APP='S' ORDER BY S.NOMESGR";
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                conn.fbConnection.Open();
                return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
            }
        }

        public async Task<IEnumerable<SubCategoria>> CarregaSubCategoriasByLocalEstoque(int id)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaSubCategoriasByLocalEstoque] Carregando subcategorias por Local Estoque IDLOCAL=" + id.ToString());
            using (var conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                // Example: with link rows (1,10,1) and (1,11,2), and only group 1 visible to the
                // app, location 10 returns group 1's subcategories. Location 11 returns an empty
                // list, not an error.
                cmdFb.CommandText = @"SELECT S.CODISGR,S.NOMESGR,S.CODIGRU FROM SUBGRUPO S
                                        INNER JOIN GRUPOS G ON G.CODIGRU = S.CODIGRU
                                        INNER JOIN EMPRESAS_LOC_EST_GRU LEG ON LEG.emp_codigo = @empresa and LEG.codile = @id and LEG.codigru = G.codigru
                                        WHERE G.CMD_APP='S' ORDER BY S.NOMESGR";
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;
                cmdFb.Parameters.AddWithValue("@id", id);
                // The company is read from the shared Program.AppConfiguration on each call, so
                // changing it affects the next query.
                cmdFb.Parameters.AddWithValue("@empresa", Program.AppConfiguration.Empresa);

                conn.fbConnection.Open();
                return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
            }
        }

        /// <summary>
        /// Takes ownership of the reader and disposes it. Columns are read by position, so the
        /// SELECT order CODISGR, NOMESGR, CODIGRU must stay as it is. A NULL in any of them makes
        /// the typed read throw.
        /// </summary>
        private async Task<List<SubCategoria>> ReadAllAsync(System.Data.Common.DbDataReader reader)
        {
            var subCategorias = new List<SubCategoria>();
            using (reader)
            {
                while (await reader.ReadAsync())
                {
                    subCategorias.Add(new SubCategoria(await reader.GetFieldValueAsync<int>(0), await reader.GetFieldValueAsync<string>(1), await reader.GetFieldValueAsync<int>(2)));
                }
            }
            return subCategorias;
        }
    }
}
