/*
 * Loads the comandas attached to a group, each with its item lines, from one joined query and
 * folds the flat rows into ComandaGrupo objects. CarregaComandaGrupo picks the SQL by
 * Program.AppConfiguration.Sistema (1 and 3 versus any other value), opens a Conn and hands the
 * reader to ReadAllAsync. ReadAllAsync reads header columns 0-12 and item columns 13 onward by
 * ordinal. Grouping depends on the rows of one comanda arriving together, which the ORDER BY
 * clauses provide. The reads in each Sistema branch must stay aligned with the matching SELECT
 * list.
 */
using System.Data;
using CoreApi.Connector;
using FirebirdSql.Data.FirebirdClient;

namespace CoreApi.Models
{
    public class ComandaGrupo
    {
        public ComandaGrupo() { }

        public ComandaGrupo(Comanda cmdAtual, List<ComandaItens> cmdItens)
        {
            this.Comanda = cmdAtual;
            this.ComandaItens = cmdItens;
        }

        /// <summary>
        /// The header of one comanda; in results from ReadAllAsync it is built from that comanda's
        /// first row.
        /// </summary>
        public Comanda Comanda { get; set; }
        /// <summary>
        /// Item lines of that comanda, in the order the query returned them.
        /// </summary>
        public List<ComandaItens> ComandaItens { get; set; }

        public async Task<IEnumerable<ComandaGrupo>> CarregaComandaGrupo(int idGrupo,int idComandaAtual)
        {

            // Local time with milliseconds, written to the console before any database work.
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[CarregaComandaGrupo(int idGrupo)] Carregando a ComandaGrupo IDGRUPO[" + idGrupo + "]");
            
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if(Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3)) {
                        // Filters to a single pre_id with pre_flag_p and pre_flag_c both 'N' and
                        // type 'C', so at most one comanda comes back. For codes longer than six
                        // characters that start with '2', the product join takes characters 2-5
                        // and appends the digit returned by sp_digito_ean13; any other code joins
                        // as is.
                        cmdFb.CommandText = "SELECT PD.pre_id,pre_nr_dav_pedido,pre_data_emissao,ven_id,cli_id,pre_sub_total,pre_desconto,pre_vlr_total,pre_flag_c,pre_flag_p,pre_md5 as flag_usu,0 as idcomandapai, 0 as numerocomandapai, I.PRE_ID,I.ITE_NR_SEQ_ITEM,I.PRO_ID,P.PRO_DESCRICAO,I.ITE_QTD_ITEM,I.ITE_VLR_UNIT,I.ITE_DESCONTO_ITEM,I.ITE_VLR_TOTAL_ITEM,I.ITE_FLAG_C,I.ITE_OBSERVACAO,I.ITE_IMPRESSO,I.PRO_ID_REF,I.ITE_MD5 FROM TB_PVENDA_DAVPED PD inner join TB_PVENDA_DAVPED_ITENS I on I.pre_id = PD.pre_id left join TB_PRODUTOS P on p.pro_id = CASE WHEN char_length(i.pro_id)>6 AND SUBSTRING(i.pro_id FROM 1 FOR 1)='2' THEN (Trim(SUBSTRING(i.pro_id FROM 2 FOR 4)) || (SELECT trim(po_digito) FROM sp_digito_ean13(Trim(SUBSTRING(i.pro_id FROM 2 FOR 4))))) ELSE i.pro_id END where PD.pre_id = @id and pre_flag_p ='N' and pre_flag_c = 'N' and pre_tpo_dav_pedido = 'C' ORDER BY I.ITE_NR_SEQ_ITEM ;";
                    }
                    else
                    {
                        // Although COMANDA_ITENS is left-joined, the inner join to PRODUTOS on
                        // ci.codipro drops headers that have no items. Comandas with flag_p or
                        // flag_c equal to '*' or fat_antec equal to 'S' are excluded, while null
                        // values pass. Ordering by cmd_id then movincr keeps each comanda's rows
                        // contiguous for ReadAllAsync.
                        cmdFb.CommandText = "SELECT cc.cmd_id,cc.numero,cc.data,cc.vdd_codigo,cc.cli_codigo,cc.subtotal,cc.desconto,cc.valor_total,  cc.flag_c,cc.flag_p,cc.flag_usu,cc.cmd_id_ref,ccPai.numero as numeropai, ci.CMD_ID,ci.MOVINCR,ci.CODIPRO,P.descricao,ci.QUANT,ci.PRECO_UN,ci.DESCONTO,ci.VALOR_TOTAL,ci.FLAG_C,ci.OBSERVACAO,ci.FLAG_I, ci.MOVINCR_REF,ci.MD5,ci.local_estoque,ci.vdd_codigo,v.vdd_nome,ci.hora,ci.cmd_imp_grupo   FROM COMANDA_CAB cc LEFT JOIN COMANDA_CAB ccPai on ccPai.cmd_id = cc.cmd_id_ref LEFT JOIN COMANDA_ITENS ci on ci.cmd_id = cc.cmd_id LEFT JOIN VENDEDORES V on V.vdd_codigo = ci.vdd_codigo inner join PRODUTOS P on P.codipro = ci.codipro WHERE cc.cmd_id_ref = @id and cc.cmd_id <> @idatual and ((cc.flag_p<>'*') or (cc.flag_p is null)) and  ((cc.flag_c<>'*') or (cc.flag_c is null)) and ((cc.fat_antec<>'S') or (cc.fat_antec is null)) ORDER BY cc.cmd_id,ci.movincr ;";
                    }
                    cmdFb.CommandType = CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    cmdFb.Parameters.Clear();
                    cmdFb.Parameters.AddWithValue("@id", idGrupo);
                    cmdFb.Parameters.AddWithValue("@idatual", idComandaAtual);
                    conn.fbConnection.Open();
                    // Awaiting inside the using blocks keeps the connection open until every row
                    // has been read.
                    return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
                }
            }
        }
        /// <summary>
        /// Folds consecutive rows with the same column 0 id into one group. Trace with ids 5, 5, 7:
        /// the first row starts comanda 5 and saves nothing because idComanda is still 0. The
        /// second row adds its item. The third saves group 5 with two items and starts 7. The check
        /// after the loop then saves group 7, giving two groups.
        /// </summary>
        private async Task<List<ComandaGrupo>> ReadAllAsync(System.Data.Common.DbDataReader reader)
        {
            var comandasGrupo = new List<ComandaGrupo>();
            // 0 means no comanda has been started yet, which is why the first header row never
            // saves a group.
            int idComanda = 0;
            Comanda cmdAtual = new Comanda();
            List<ComandaItens> cmdItens = new List<ComandaItens>();

            using (reader)
            {
                if(Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3)) {
                    while (await reader.ReadAsync())
                    {
                        // A change of id is the only signal that a comanda ended, so rows arriving
                        // out of order would split one comanda into several groups.
                        if (await reader.GetFieldValueAsync<int>(0) != idComanda)
                        {
                            if (idComanda > 0)
                            {
                                comandasGrupo.Add(new ComandaGrupo(cmdAtual, cmdItens));
                                // A fresh list is required because the saved group keeps a
                                // reference to the previous one.
                                cmdItens = new List<ComandaItens>();
                            }
                            // Header values are read once per comanda, from its first row; null
                            // numeric columns become 0 and null strings become empty.
                            cmdAtual = new Comanda(await reader.GetFieldValueAsync<int>(0), // int id, 
                                await reader.GetFieldValueAsync<int>(1), // int numero, 
                                await reader.GetFieldValueAsync<DateTime>(2), // DateTime data, 
                                await reader.IsDBNullAsync(3) ? 0 : await reader.GetFieldValueAsync<int>(3), // int codVendedor, 
                                await reader.IsDBNullAsync(4) ? 0 : await reader.GetFieldValueAsync<int>(4), // int codCliente, 
                                await reader.IsDBNullAsync(5) ? 0 : (float)await reader.GetFieldValueAsync<double>(5), // float subTotal, 
                                await reader.IsDBNullAsync(6) ? 0 : (float)await reader.GetFieldValueAsync<double>(6), // float desconto, 
                                await reader.IsDBNullAsync(7) ? 0 : (float)await reader.GetFieldValueAsync<double>(7), // float totalComanda, 
                                await reader.IsDBNullAsync(8) ? "" : await reader.GetFieldValueAsync<string>(8), // string flagC,
                                await reader.IsDBNullAsync(9) ? "" : await reader.GetFieldValueAsync<string>(9), // string flagP,
                                await reader.IsDBNullAsync(10) ? "" : await reader.GetFieldValueAsync<string>(10), // string flagUsu,
                                await reader.IsDBNullAsync(11) ? 0 : await reader.GetFieldValueAsync<int>(11), // int cmdIdRef,
                                await reader.IsDBNullAsync(12) ? 0 : await reader.GetFieldValueAsync<int>(12) // int cmdIdPai
                            );
                            idComanda = cmdAtual.Id;
                        }

                        // Each row contributes one item. Columns 13-15, 17, 18 and 20 are read
                        // without null checks, so they must be non-null. The product code arrives
                        // as decimal and is converted to long.
                        cmdItens.Add(new ComandaItens(await reader.GetFieldValueAsync<int>(13),// int cmdId, 
                            await reader.GetFieldValueAsync<int>(14),// int movincr, 
                            Convert.ToInt64(await reader.GetFieldValueAsync<decimal>(15)),//long codipro,
                            await reader.IsDBNullAsync(16) ? "" : await reader.GetFieldValueAsync<string>(16),// string descricao, 
                            (float)await reader.GetFieldValueAsync<double>(17),// float quant, 
                            (float)await reader.GetFieldValueAsync<double>(18),// float precoUn, 
                            await reader.IsDBNullAsync(19) ? 0 : (float)await reader.GetFieldValueAsync<double>(19),// float desconto, 
                            (float)await reader.GetFieldValueAsync<double>(20),// float valorTotal, 
                            await reader.IsDBNullAsync(21) ? "" : await reader.GetFieldValueAsync<string>(21),// string flagC, 
                            await reader.IsDBNullAsync(22) ? "" : await reader.GetFieldValueAsync<string>(22),// string observacao, 
                            await reader.IsDBNullAsync(23) ? "" : await reader.GetFieldValueAsync<string>(23),// string flagI, 
                            await reader.IsDBNullAsync(24) ? 0 : await reader.GetFieldValueAsync<int>(24),// int movincrRef,
                            await reader.IsDBNullAsync(25) ? "" : await reader.GetFieldValueAsync<string>(25)// string md5
                            ));

                    }
                }
                else
                {
                    // Same folding as above, but here the numeric columns are decimal and each
                    // item carries five more fields (columns 26-30), passed to a longer
                    // ComandaItens constructor.
                    while (await reader.ReadAsync())
                    {
                        if (await reader.GetFieldValueAsync<int>(0) != idComanda)
                        {
                            if (idComanda > 0)
                            {
                                comandasGrupo.Add(new ComandaGrupo(cmdAtual, cmdItens));
                                cmdItens = new List<ComandaItens>();
                            }
                            cmdAtual = new Comanda(await reader.GetFieldValueAsync<int>(0), // int id, 
                                await reader.GetFieldValueAsync<int>(1), // int numero, 
                                await reader.GetFieldValueAsync<DateTime>(2), // DateTime data, 
                                await reader.IsDBNullAsync(3) ? 0 : await reader.GetFieldValueAsync<int>(3), // int codVendedor, 
                                await reader.IsDBNullAsync(4) ? 0 : await reader.GetFieldValueAsync<int>(4), // int codCliente, 
                                await reader.IsDBNullAsync(5) ? 0 : (float)await reader.GetFieldValueAsync<decimal>(5), // float subTotal, 
                                await reader.IsDBNullAsync(6) ? 0 : (float)await reader.GetFieldValueAsync<decimal>(6), // float desconto, 
                                await reader.IsDBNullAsync(7) ? 0 : (float)await reader.GetFieldValueAsync<decimal>(7), // float totalComanda, 
                                await reader.IsDBNullAsync(8) ? "" : await reader.GetFieldValueAsync<string>(8), // string flagC,
                                await reader.IsDBNullAsync(9) ? "" : await reader.GetFieldValueAsync<string>(9), // string flagP,
                                await reader.IsDBNullAsync(10) ? "" : await reader.GetFieldValueAsync<string>(10), // string flagUsu,
                                await reader.IsDBNullAsync(11) ? 0 : await reader.GetFieldValueAsync<int>(11), // int cmdIdRef,
                                await reader.IsDBNullAsync(12) ? 0 : await reader.GetFieldValueAsync<int>(12) // int cmdIdPai
                            );
                            idComanda = cmdAtual.Id;
                        }

                        // In this layout the product code is read directly as int.
                        cmdItens.Add(new ComandaItens(await reader.GetFieldValueAsync<int>(13),// int cmdId, 
                            await reader.GetFieldValueAsync<int>(14),// int movincr,
                            await reader.GetFieldValueAsync<int>(15),//long codipro,
                            await reader.IsDBNullAsync(16) ? "" : await reader.GetFieldValueAsync<string>(16),// string descricao, 
                            (float)await reader.GetFieldValueAsync<decimal>(17),// float quant, 
                            (float)await reader.GetFieldValueAsync<decimal>(18),// float precoUn, 
                            await reader.IsDBNullAsync(19) ? 0 : (float)await reader.GetFieldValueAsync<decimal>(19),// float desconto, 
                            (float)await reader.GetFieldValueAsync<decimal>(20),// float valorTotal, 
                            await reader.IsDBNullAsync(21) ? "" : await reader.GetFieldValueAsync<string>(21),// string flagC, 
                            await reader.IsDBNullAsync(22) ? "" : await reader.GetFieldValueAsync<string>(22),// string observacao, 
                            await reader.IsDBNullAsync(23) ? "" : await reader.GetFieldValueAsync<string>(23),// string flagI, 
                            await reader.IsDBNullAsync(24) ? 0 : await reader.GetFieldValueAsync<int>(24),// int movincrRef,
                            await reader.IsDBNullAsync(25) ? "" : await reader.GetFieldValueAsync<string>(25),// string md5
                            await reader.IsDBNullAsync(26) ? 0 : await reader.GetFieldValueAsync<int>(26),// int localEstoque,
                            await reader.IsDBNullAsync(27) ? 0 : await reader.GetFieldValueAsync<int>(27),// int codVendedor,
                            await reader.IsDBNullAsync(28) ? "" : await reader.GetFieldValueAsync<string>(28),// string nomeVendedor,
                            await reader.IsDBNullAsync(29) ? "" : await reader.GetFieldValueAsync<string>(29),// string hora,
                            await reader.IsDBNullAsync(30) ? 0 : await reader.GetFieldValueAsync<int>(30)// int setorBalcao (cmd_imp_grupo)
                            ));

                    }
                }
                // Saves the last comanda, which never meets a following id inside the loop. An
                // empty result leaves cmdItens empty, so an empty list is returned.
                if(cmdItens.Count > 0)
                {
                    comandasGrupo.Add(new ComandaGrupo(cmdAtual, cmdItens));
                }
            }
            return comandasGrupo;
        }
    }
}
