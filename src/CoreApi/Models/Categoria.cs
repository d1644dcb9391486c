/*
 * Loads Categoria records, an integer id and a name, from Firebird through Conn, with three entry
 * points: all categories, one by id, and those tied to a stock location. Each method picks its
 * SQL, binds parameters, opens the connection and passes the reader to ReadAllAsync, which maps
 * columns 0 and 1 by position. The general and location queries return only rows whose app flag is
 * 'S'.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CoreApi.Connector;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;

namespace CoreApi.Models
{
    public class Categoria
    {
        public int Id { get; set; }
        public string Nome { get; set; }

        public Categoria()

        {
        }

        public Categoria(int id, string nome)
        {
            this.Id = id;
            this.Nome = nome;
        }

        public async Task<IEnumerable<Categoria>> CarregaCategorias()
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaCategorias] Carregando categorias geral");
            using (var conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                // Sistema 1 or 3 uses TB_PRODUTOS_GRUPO filtered on GRU_APP; every other value
                // uses GRUPOS filtered on CMD_APP, and both sort by name.
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "SELECT GRU_ID,GRU_NOME FROM TB_PRODUTOS_GRUPO WHERE GRU_APP='S' ";
                    // The WHERE text already ends with a space, so the appended ORDER BY joins
                    // into valid SQL.
                    cmdFb.CommandText = cmdFb.CommandText + " ORDER BY GRU_NOME";
                }
                else
                {
                    cmdFb.CommandText = "SELECT CODIGRU,NOMEGRU FROM GRUPOS WHERE CMD_APP='S' ORDER BY NOMEGRU";
                }


                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                conn.fbConnection.Open();

                return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());

            }
        }

        /// <summary>
        /// Returns a sequence rather than a single item, which is empty when no row matches the id.
        /// </summary>
        public async Task<IEnumerable<Categoria>> CarregaCategoriasById(int id)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaCategoriasById] Carregando categorias por Id ID=" + id.ToString());
            using (var conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "SELECT GRU_ID,GRU_NOME FROM TB_PRODUTOS_GRUPO WHERE GRU_ID=@id AND GRU_APP='S' ORDER BY GRU_NOME";
                    cmdFb.Parameters.AddWithValue("@id", id);
                }
                else
                {
                    // Unlike the other branch, this query does not filter on CMD_APP, so a group
                    // not flagged for the app is still returned by id.
                    cmdFb.CommandText = "SELECT CODIGRU,NOMEGRU FROM GRUPOS WHERE CODIGRU=@id ORDER BY NOMEGRU";
                    cmdFb.Parameters.AddWithValue("@id", id);
                }


                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                conn.fbConnection.Open();
                return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());

            }
        }

        /// <summary>
        /// Has no Sistema branch: it always queries GRUPOS joined to EMPRESAS_LOC_EST_GRU, keeping
        /// groups linked to both the configured Empresa and the given location code.
        /// </summary>
        public async Task<IEnumerable<Categoria>> CarregaCategoriasByLocalEstoque(int id)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaCategoriasByLocalEstoque] Carregando categorias por Local Estoque IDLOCAL=" + id.ToString());
            using (var conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                cmdFb.CommandText = @"SELECT G.CODIGRU,G.NOMEGRU FROM GRUPOS G
                                        INNER JOIN EMPRESAS_LOC_EST_GRU LEG ON LEG.emp_codigo = @empresa and LEG.codile = @id and LEG.codigru = G.codigru                                                                              
                                        WHERE G.CMD_APP='S' ORDER BY NOMEGRU ";
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;
                // Parameters are bound by name, so adding @id before @empresa works even though
                // they appear in the opposite order in the SQL.
                cmdFb.Parameters.AddWithValue("@id", id);
                cmdFb.Parameters.AddWithValue("@empresa", Program.AppConfiguration.Empresa);



                conn.fbConnection.Open();
                return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());

            }
        }

        private async Task<List<Categoria>> ReadAllAsync(System.Data.Common.DbDataReader reader)
        {
            var categorias = new List<Categoria>();
            using (reader)
            {
                while (await reader.ReadAsync())
                {
                    // Column 0 must be the integer id and column 1 the name; every query in this
                    // class selects them in that order.
                    categorias.Add(new Categoria(await reader.GetFieldValueAsync<int>(0), await reader.GetFieldValueAsync<string>(1)));
                }
            }
            return categorias;
        }


    }
}
