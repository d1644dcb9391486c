/*
 * Loads product lists from a Firebird database through Conn and maps them into Produto objects,
 * working against one of two table layouts chosen by Program.AppConfiguration.Sistema. Values 1
 * and 3 use the TB_PRODUTOS tables, and any other value uses the produtos/produtos_lojas tables
 * filtered by the configured company. Each Carrega method opens its own Conn, builds the SQL and
 * binds parameters, opens the connection, and passes the reader to ReadAllAsync. Sistema is
 * checked again while reading rows, so the column types ReadAllAsync expects must match the branch
 * that built the query. CarregaStopVendaProdutos works on its own, returning bare product codes
 * from a separate table.
 */
using CoreApi.Connector;
using FirebirdSql.Data.FirebirdClient;

namespace CoreApi.Models
{
    public class Produto
    {
        #region variaveis

        /// <summary>
        /// None of the query methods read this instance's fields, so an empty Produto made with
        /// this constructor is enough to call them.
        /// </summary>
        public Produto()
        {

        }

        /// <summary>
        /// Barcode comes first, ahead of the property order; ReadAllAsync passes its arguments in
        /// exactly this order.
        /// </summary>
        public Produto(string barcode, string id, string descricao, float preco, int idCategoria, int idSubcategoria)
        {
            Barcode = barcode;
            Id = id;
            Descricao = descricao;
            Preco = preco;
            IdCategoria = idCategoria;
            IdSubcategoria = idSubcategoria;
        }

        /// <summary>
        /// Kept as text even though both layouts read it from a numeric column; ReadAllAsync
        /// converts it.
        /// </summary>
        public string Id { get; set; }
        public string Descricao { get; set; }
        /// <summary>
        /// The database price arrives as decimal and is narrowed to float when read.
        /// </summary>
        public float Preco { get; set; }
        public string Barcode { get; set; }
        public int IdCategoria { get; set; }
        public int IdSubcategoria { get; set; }

        #endregion

        public async Task<IEnumerable<Produto>> CarregaProdutos()
        {
            // Writes a millisecond timestamp and the method name to the console before the query
            // runs.
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaProdutos] Carregando produtos geral");
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    // Sistema 1 or 3 selects the TB_PRODUTOS layout. The price there is the
                    // promotional price when it is above zero, otherwise the standard price. For
                    // example, promo 0 and standard 10 gives 10, while promo 8 gives 8. Only
                    // groups with gru_app='S' are included.
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                    {
                        //Versão WEB (ou serviços)
                        cmdFb.CommandText = "select p.pro_id as id,p.pro_descricao as descricao,p.pro_grupo as idcategoria,case when p.pro_preco_v_promoc>0 then p.pro_preco_v_promoc else p.pro_preco_v_padrao end as preco, p.pro_cod_barra as barcode, 0 as idsubcategoria from TB_PRODUTOS p  inner join TB_PRODUTOS_GRUPO g on g.gru_id = p.pro_grupo  where g.gru_app='S' order by p.pro_descricao ;";
                    }
                    else
                    {
                        // In the other layout, prices come from produtos_lojas for @empresa and
                        // must be above zero. A null atides counts as 'A', and a null product
                        // cmd_app counts as 'S'. The barcode comes from the first linked cod_barr
                        // row, passed through the geradvean13 procedure.
                        cmdFb.CommandText = @"
                            select 
                                p.codipro as id,p.descricao,p.codigru as idcategoria,
                                pl.preve_go as preco,
                                (select first 1 (select DIGITOVERIFICADOR from geradvean13(cb.cod_barr)) from cod_barr cb where cb.codipro = p.codipro) as barcode, 
                                p.codisgr as idsubcategoria 
                            from produtos p 
                            inner join produtos_lojas pl on (pl.emp_codigo = @empresa and pl.codipro = p.codipro ) 
                            inner join grupos g on (g.codigru = p.codigru) 
                            where coalesce(p.atides,'A') = @ativo and g.cmd_app='S' and coalesce(p.cmd_app,'S')='S' and pl.preve_go > 0 
                            order by p.descricao";
                    }
                    cmdFb.CommandType = System.Data.CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    // Parameters are bound only for Sistema 2 or 4; the TB_PRODUTOS query text has
                    // none.
                    if (Program.AppConfiguration.Sistema.Equals(2) || Program.AppConfiguration.Sistema.Equals(4))
                    {
                        cmdFb.Parameters.AddWithValue("@empresa", Program.AppConfiguration.Empresa);
                        cmdFb.Parameters.AddWithValue("@ativo", "A");
                    }

                    // The connection is opened only after the command is fully prepared.
                    conn.fbConnection.Open();

                    // ReadAllAsync is awaited inside the using blocks, so every row is read before
                    // the reader, command and Conn are disposed.
                    using (FbDataReader dataReader = await cmdFb.ExecuteReaderAsync())
                        return await ReadAllAsync(dataReader);
                }
            }
        }
        /// <summary>
        /// The stock location filter applies only in the produtos layout. For Sistema 1 or 3 the id
        /// is not used, and the same full list as CarregaProdutos is returned.
        /// </summary>
        public async Task<IEnumerable<Produto>> CarregaProdutosByLocalEstoque(int id)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaProdutosByLocalEstoque] Carregando produtos por Local Estoque IDLOCAL=" + id);
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                    {
                        //Versão WEB (ou serviços)
                        cmdFb.CommandText = "select p.pro_id as id,p.pro_descricao as descricao,p.pro_grupo as idcategoria,case when p.pro_preco_v_promoc>0 then p.pro_preco_v_promoc else p.pro_preco_v_padrao end as preco, p.pro_cod_barra as barcode, 0 as idsubcategoria from TB_PRODUTOS p  inner join TB_PRODUTOS_GRUPO g on g.gru_id = p.pro_grupo  where g.gru_app='S' order by p.pro_descricao ;";
                    }
                    else
                    {
                        // Same as the general query, plus an inner join that keeps only products
                        // whose group is linked to location @id for the company in
                        // EMPRESAS_LOC_EST_GRU.
                        cmdFb.CommandText = @"
                            select 
                                p.codipro as id,p.descricao,p.codigru as idcategoria,
                                pl.preve_go as preco,
                                (select first 1 (select DIGITOVERIFICADOR from geradvean13(cb.cod_barr)) from cod_barr cb where cb.codipro = p.codipro) as barcode, 
                                p.codisgr as idsubcategoria 
                            from produtos p 
                            inner join produtos_lojas pl on (pl.emp_codigo = @empresa and pl.codipro = p.codipro ) 
                            inner join grupos g on (g.codigru = p.codigru) 
                            INNER JOIN EMPRESAS_LOC_EST_GRU leg ON leg.emp_codigo = @empresa AND leg.codile = @id AND leg.codigru = g.codigru 
                            where coalesce(p.atides,'A') = @ativo and g.cmd_app='S' and coalesce(p.cmd_app,'S')='S' and pl.preve_go > 0 
                            order by p.descricao";
                    }
                    cmdFb.CommandType = System.Data.CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    if (Program.AppConfiguration.Sistema.Equals(2) || Program.AppConfiguration.Sistema.Equals(4))
                    {
                        cmdFb.Parameters.AddWithValue("@empresa", Program.AppConfiguration.Empresa);
                        cmdFb.Parameters.AddWithValue("@ativo", "A");
                        // @id is bound only in this layout, matching the extra join above.
                        cmdFb.Parameters.AddWithValue("@id", id);
                    }

                    conn.fbConnection.Open();

                    using (FbDataReader dataReader = await cmdFb.ExecuteReaderAsync())
                        return await ReadAllAsync(dataReader);
                }
            }
        }
        /// <summary>
        /// Returns a list that is empty when the id does not exist or fails any filter, such as an
        /// inactive product, a group not flagged for the app, or a zero store price.
        /// </summary>
        public async Task<IEnumerable<Produto>> CarregaProdutosById(long id)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaProdutosById] Carregando produtos por Id ID=" + id);
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                    {
                        //Versão WEB (ou serviços)
                        cmdFb.CommandText = "select p.pro_id as id,p.pro_descricao as descricao,p.pro_grupo as idcategoria,case when p.pro_preco_v_promoc>0 then p.pro_preco_v_promoc else p.pro_preco_v_padrao end as preco,  p.pro_cod_barra as barcode, 0 as idsubcategoria from TB_PRODUTOS p  inner join TB_PRODUTOS_GRUPO g on g.gru_id = p.pro_grupo  where pro_id = @produto and g.gru_app='S' order by p.pro_descricao ;";
                    }
                    else
                    {
                        // This query selects no barcode column, so ReadAllAsync finds no barcode
                        // index and sets Barcode to an empty string. The left join to subgrupo
                        // adds no selected columns.
                        cmdFb.CommandText = @"
                            select 
                                p.codipro as id,p.descricao,p.codigru as idcategoria,
                                pl.preve_go as preco,
                                p.codisgr as idsubcategoria 
                            from produtos p 
                            inner join produtos_lojas pl on (pl.emp_codigo = @empresa and pl.codipro = p.codipro ) 
                            inner join grupos g on g.codigru = p.codigru 
                            left join subgrupo sg on (sg.codigru = p.codigru and sg.codisgr = p.codisgr) 
                            where p.codipro = @produto and coalesce(p.atides,'A') = @ativo and g.cmd_app='S' and coalesce(p.cmd_app,'S')='S' and pl.preve_go > 0 
                            order by p.descricao";
                    }
                    cmdFb.CommandType = System.Data.CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    if (Program.AppConfiguration.Sistema.Equals(2) || Program.AppConfiguration.Sistema.Equals(4))
                    {
                        cmdFb.Parameters.AddWithValue("@empresa", Program.AppConfiguration.Empresa);
                        cmdFb.Parameters.AddWithValue("@ativo", "A");
                    }
                    // @produto is bound in both layouts because both query texts filter on it.
                    cmdFb.Parameters.AddWithValue("@produto", id);

                    conn.fbConnection.Open();

                    using (FbDataReader dataReader = await cmdFb.ExecuteReaderAsync())
                        return await ReadAllAsync(dataReader);
                }
            }
        }
        /// <summary>
        /// Both layouts filter on the group id. The TB_PRODUTOS query here reads the table without
        /// joining TB_PRODUTOS_GRUPO, so unlike the other methods it applies no gru_app check.
        /// </summary>
        public async Task<IEnumerable<Produto>> CarregaProdutosCategoria(int categoria_id)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaProdutosCategoria] Carregando produtos por categoria ID=" + categoria_id);
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                    {
                        //Versão WEB (ou serviços)
                        cmdFb.CommandText = "select pro_id as id,pro_descricao as descricao,pro_grupo as idcategoria, case when pro_preco_v_promoc>0 then pro_preco_v_promoc else pro_preco_v_padrao end as preco, pro_cod_barra as barcode, 0 as idsubcategoria from TB_PRODUTOS where pro_grupo = @categoria order by pro_descricao ;";
                    }
                    else
                    {
                        // Like the by-id query, this selects no barcode, so every returned Barcode
                        // is an empty string in this layout.
                        cmdFb.CommandText = @"
                            select 
                                p.codipro as id,p.descricao,p.codigru as idcategoria,
                                pl.preve_go as preco,
                                p.codisgr as idsubcategoria 
                            from produtos p 
                            inner join produtos_lojas pl on (pl.emp_codigo = @empresa and pl.codipro = p.codipro) 
                            inner join grupos g on g.codigru = p.codigru 
                            left join subgrupo sg on (sg.codigru = p.codigru and sg.codisgr = p.codisgr) 
                            where p.codigru = @categoria and coalesce(p.atides,'A') = @ativo and g.cmd_app='S' and coalesce(p.cmd_app,'S')='S' and pl.preve_go > 0 
                            order by p.descricao";
                    }
                    cmdFb.CommandType = System.Data.CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    if (Program.AppConfiguration.Sistema.Equals(2) || Program.AppConfiguration.Sistema.Equals(4))
                    {
                        cmdFb.Parameters.AddWithValue("@empresa", Program.AppConfiguration.Empresa);
                        cmdFb.Parameters.AddWithValue("@ativo", "A");
                    }
                    // Bound outside the Sistema check because both query texts use @categoria.
                    cmdFb.Parameters.AddWithValue("@categoria", categoria_id);

                    conn.fbConnection.Open();

                    using (FbDataReader dataReader = await cmdFb.ExecuteReaderAsync())
                        return await ReadAllAsync(dataReader);
                }
            }
        }
        /// <summary>
        /// Matches products whose description contains the search text anywhere. With "CAFE", the
        /// pattern becomes '%CAFE%'. An empty search gives '%%', which matches every non-null
        /// description that passes the other filters.
        /// </summary>
        public async Task<IEnumerable<Produto>> CarregaProdutosByDescricao(string pesquisa)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaProdutosByDescricao] Carregando produtos por descrição Chave=" + pesquisa);
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                    {
                        //Versão WEB (ou serviços)
                        cmdFb.CommandText = "select p.pro_id as id,p.pro_descricao as descricao,p.pro_grupo as idcategoria,case when p.pro_preco_v_promoc>0 then p.pro_preco_v_promoc else p.pro_preco_v_padrao end as preco, p.pro_cod_barra as barcode, 0 as idsubcategoria from TB_PRODUTOS p  inner join TB_PRODUTOS_GRUPO g on g.gru_id = p.pro_grupo  where p.pro_descricao like '%' || @produto || '%' and g.gru_app='S' order by p.pro_descricao ;";
                    }
                    else
                    {
                        cmdFb.CommandText = @"
                            select 
                                p.codipro as id,p.descricao,p.codigru as idcategoria,
                                pl.preve_go as preco,
                                p.codisgr as idsubcategoria 
                            from produtos p 
                            inner join produtos_lojas pl on (pl.emp_codigo = @empresa and pl.codipro = p.codipro ) 
                            inner join grupos g on g.codigru = p.codigru 
                            left join subgrupo sg on (sg.codigru = p.codigru and sg.codisgr = p.codisgr) 
                            where p.descricao like '%' || @produto || '%' and coalesce(p.atides,'A') = @ativo and g.cmd_app='S' and coalesce(p.cmd_app,'S')='S' and pl.preve_go > 0 
                            order by p.descricao";
                    }
                    cmdFb.CommandType = System.Data.CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    if (Program.AppConfiguration.Sistema.Equals(2) || Program.AppConfiguration.Sistema.Equals(4))
                    {
                        cmdFb.Parameters.AddWithValue("@empresa", Program.AppConfiguration.Empresa);
                        cmdFb.Parameters.AddWithValue("@ativo", "A");
                    }
                    // Bound for both layouts, since both queries build their LIKE pattern from
                    // @produto.
                    cmdFb.Parameters.AddWithValue("@produto", pesquisa);

                    conn.fbConnection.Open();

                    using (FbDataReader dataReader = await cmdFb.ExecuteReaderAsync())
                        return await ReadAllAsync(dataReader);
                }
            }
        }
        /// <summary>
        /// Turns every remaining row of the reader into a Produto, reading columns by name rather
        /// than by position. The reader is disposed here once reading ends, so callers must not use
        /// it afterwards. An empty result gives an empty list.
        /// </summary>
        public async Task<List<Produto>> ReadAllAsync(System.Data.Common.DbDataReader reader)
        {
            List<Produto> produtos = new List<Produto>();
            using (reader)
            {
                // Looks up the barcode column index once, ignoring case, and uses -1 when the
                // query selected no such column. Queries without a barcode, or rows with a null
                // barcode, both yield an empty string.
                int iBarcode = Enumerable.Range(0, reader.FieldCount).FirstOrDefault(i => reader.GetName(i).Equals("barcode", StringComparison.OrdinalIgnoreCase), -1);
                // This must match the branch that built the query, because the two layouts return
                // different numeric types for id and idcategoria.
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    while (await reader.ReadAsync())
                    {
                        // In the TB_PRODUTOS layout, id and idcategoria are read as decimal and
                        // converted. For example, 42.0 becomes the id "42" and the category 42.
                        // idsubcategoria is the literal 0 from the query, read as int. Preco is
                        // narrowed from decimal to float.
                        produtos.Add(
                                new Produto
                                (
                                    iBarcode < 0 || await reader.IsDBNullAsync(iBarcode) ? "" : await reader.GetFieldValueAsync<string>(iBarcode),
                                    Convert.ToString(await reader.GetFieldValueAsync<decimal>(reader.GetOrdinal("id"))),
                                    await reader.GetFieldValueAsync<string>(reader.GetOrdinal("descricao")),
                                    (float)await reader.GetFieldValueAsync<decimal>(reader.GetOrdinal("preco")),
                                    Convert.ToInt32(await reader.GetFieldValueAsync<decimal>(reader.GetOrdinal("idCategoria"))),
                                    await reader.GetFieldValueAsync<int>(reader.GetOrdinal("idsubcategoria"))
                                )
                            );
                    }
                }
                else
                {
                    while (await reader.ReadAsync())
                    {
                        // In the produtos layout, id and idcategoria are already integers, so id
                        // is just turned into text. idsubcategoria comes from codisgr, and the
                        // price from preve_go.
                        produtos.Add(
                                new Produto
                                (
                                    iBarcode < 0 || await reader.IsDBNullAsync(iBarcode) ? "" : await reader.GetFieldValueAsync<string>(iBarcode),
                                    Convert.ToString(await reader.GetFieldValueAsync<int>(reader.GetOrdinal("id"))),
                                    await reader.GetFieldValueAsync<string>(reader.GetOrdinal("descricao")),
                                    (float)await reader.GetFieldValueAsync<decimal>(reader.GetOrdinal("preco")),
                                    await reader.GetFieldValueAsync<int>(reader.GetOrdinal("idCategoria")),
                                    await reader.GetFieldValueAsync<int>(reader.GetOrdinal("idsubcategoria"))
                                )
                            );
                    }
                }
                // Returned inside the using block, so the list is complete before the reader is
                // disposed.
                return produtos;
            }
        }
        /// <summary>
        /// Static, and unlike the other queries it has no Sistema branch: it always reads
        /// CMD_PROD_NVENDA. It returns the product codes in ascending order, or an empty list when
        /// the table has no rows.
        /// </summary>
        public static async Task<IEnumerable<int>> CarregaStopVendaProdutos()
        {
            List<int> produtos = new List<int>();
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaStopVendaProdutos] Carregando produtos proibidos de vender");
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    // Takes no parameters, so nothing depends on the configured company.
                    cmdFb.CommandText = "SELECT CODIPRO FROM CMD_PROD_NVENDA ORDER BY CODIPRO";
                    cmdFb.CommandType = System.Data.CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;

                    conn.fbConnection.Open();

                    using (FbDataReader fdr = await cmdFb.ExecuteReaderAsync())
                    {
                        while (await fdr.ReadAsync())
                        {
                            // The only column is read by position and as int, so CODIPRO must hold
                            // an integer type.
                            produtos.Add(await fdr.GetFieldValueAsync<int>(0));
                        }
                    }
                    // The list is complete here, since the reader's using block closes after the
                    // last row.
                    return produtos;
                }
            }
        }
    }
}
