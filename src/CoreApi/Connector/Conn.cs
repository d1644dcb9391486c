/*
 * Reads product data from a Firebird database, using the connection string from the application
 * configuration. GetConsulta and GetProdutos each open their own connection and close it before
 * returning, so neither uses the public connection made in the constructor. Dispose closes only
 * that public connection. GetConsulta looks up one item by company and barcode, while GetProdutos
 * lists active products.
 */
using CoreApi.Models;
using FirebirdSql.Data.FirebirdClient;
using System.Data;

namespace CoreApi.Connector
{
    public class Conn : IDisposable
    {
        public FbConnection fbConnection;
        private string connectionString;
        public Conn()
        {
            this.connectionString = Program.AppConfiguration.ConnectionString;
            fbConnection = new FbConnection(this.connectionString);
        }

        /// <summary>
        /// Closes only the connection the constructor created; the per-call connections in the
        /// query methods are already disposed by their using blocks.
        /// </summary>
        public void Dispose()
        {
            fbConnection.Close();
        }

        /// <summary>
        /// Runs the APP selectable procedure with the company and barcode, and maps the first
        /// returned row into a Consulta.
        /// </summary>
        public Consulta GetConsulta(int Empresa,string Barcode)
        {
            string codigo = string.Empty;
            string descricao = string.Empty;
            decimal preco = 0;
            decimal estoque = 0;
            using (FbConnection fbConnection = new FbConnection(this.connectionString))
            {
                using (FbCommand fbCommand = fbConnection.CreateCommand())
                {
                    fbCommand.CommandText = "select * from APP(@empresa,@barcode); ";
                    fbCommand.CommandType = CommandType.Text;
                    fbCommand.Connection = fbConnection;
                    fbCommand.Parameters.AddWithValue("@empresa", Empresa);
                    fbCommand.Parameters.AddWithValue("@barcode", Barcode);
                    fbConnection.Open();
                    using (FbDataReader reader = fbCommand.ExecuteReader())
                    {
                        // The result of Read is not checked. When no row matches, the first
                        // GetString throws and the catch turns the miss into a Consulta with an
                        // empty codigo and zero preco and estoque. A null column or a type
                        // mismatch lands in the same path and also discards fields already read.
                        try
                        {
                            reader.Read();
                            codigo = reader.GetString(reader.GetOrdinal("codigo"));
                            descricao = reader.GetString(reader.GetOrdinal("descricao"));
                            preco = reader.GetDecimal(reader.GetOrdinal("preco"));
                            estoque = reader.GetDecimal(reader.GetOrdinal("estoque"));
                        }
                        catch
                        {
                            codigo = string.Empty;
                            descricao = string.Empty;
                            preco = 0;
                            estoque = 0;
                        }
                    }
                    fbConnection.Close();
                }
            }
            return new Consulta(codigo, descricao, preco, estoque);
        }

        /// <summary>
        /// The inner joins drop products that lack a barcode or a group, and a product with several
        /// barcodes yields one Produto per barcode row.
        /// </summary>
        public List<Produto> GetProdutos(int Empresa)
        {
            var result = new List<Produto>();
            using (FbConnection fbConnection = new FbConnection(this.connectionString))
            {
                using (FbCommand fbCommand = fbConnection.CreateCommand())
                {
                    fbCommand.CommandText = "select (select digitoverificador from geradvean13(Trim(cb.cod_barr))) as barcode, p.codipro as codigo,p.descricao,p.codigru as idgrupo,g.nomegru as nomegrupo,p.codisgr as idsubgrupo,p.nomesgr as nomesubgrupo from produtos p inner join cod_barr cb on cb.codipro = p.codipro inner join grupos g on g.codigru = p.codigru left join subgrupo sg on (sg.codigru = p.codigru and sg.codisgr = p.codisgr) where coalesce(p.atides,'A') = @ativo";
                    fbCommand.CommandType = CommandType.Text;
                    fbCommand.Connection = fbConnection;
                    fbCommand.Parameters.AddWithValue("@empresa", Empresa);
                    // The query's coalesce treats a null atides as 'A', so rows with no flag count
                    // as active.
                    fbCommand.Parameters.AddWithValue("@ativo", "A");
                    fbConnection.Open();
                    using (FbDataReader reader = fbCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The fourth constructor argument is the constant 0, not a value read
                            // from the query.
                            result.Add(new Produto(reader.GetString(reader.GetOrdinal("barcode")),
                                                      reader.GetString(reader.GetOrdinal("codigo")),
                                                      reader.GetString(reader.GetOrdinal("descricao")),
                                                      0,
                                                      reader.GetInt32(reader.GetOrdinal("idgrupo")),
                                                      reader.GetInt32(reader.GetOrdinal("idsubgrupo"))
                                                      ));
                        }
                    }
                    fbConnection.Close();
                }
            }
            return result;
        }

    }
}
