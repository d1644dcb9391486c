/*
 * Maps a comanda's payment entries to one of two Firebird table layouts and inserts, bulk-inserts
 * or deletes them. Each method opens its own Conn and builds one FbCommand. Each picks its SQL by
 * Program.AppConfiguration.Sistema: values 1 and 3 use TB_PVENDA_DAVPED_FIN, and any other value
 * uses COMANDA_FIN. The sequence column is never taken from Ordem; each insert computes it in SQL
 * as the table-wide maximum plus one. ReadAllAsync turns reader rows into instances by column
 * position, following the same Sistema split.
 */
using CoreApi.Connector;
using System.Data;
using FirebirdSql.Data.FirebirdClient;

namespace CoreApi.Models
{
    public class ComandaFormaPagamento
    {
        public int IdComanda { get; set; }
        /// <summary>
        /// Filled only by ReadAllAsync from column 1; the insert methods ignore it and let the
        /// database compute the sequence.
        /// </summary>
        public int Ordem { get; set; }
        public int IdFormaPagamento { get; set; }
        /// <summary>
        /// Sent to the database only outside Sistema 1 and 3; in those two layouts the item column
        /// is always written as 1.
        /// </summary>
        public int IdItemFormaPagamento { get; set; }
        public decimal Valor { get; set; }
        /// <summary>
        /// Taken from this property only in the COMANDA_FIN layout.
        /// </summary>
        public string Documento { get; set; }

        public ComandaFormaPagamento()
        { }

        /// <summary>
        /// Argument order matches the column order ReadAllAsync reads: 0 comanda id, 1 order, 2
        /// payment form, 3 item, 4 value, 5 document.
        /// </summary>
        public ComandaFormaPagamento(int idComanda, int ordem, int idFormaPagamento, int idItemFormaPagamento, decimal valor, string documento)
        {
            IdComanda = idComanda;
            Ordem = ordem;
            IdFormaPagamento = idFormaPagamento;
            IdItemFormaPagamento = idItemFormaPagamento;
            Valor = valor;
            Documento = documento;
        }

        /// <summary>
        /// Inserts one row built from the argument; the fields of the object the method is called
        /// on are not read.
        /// </summary>
        public async Task InsereFormasPagamentoComanda(ComandaFormaPagamento comandaFormaPagamento)
        {
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if(Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3)) {
                        // The sequence spans the whole table, not just this comanda. On an empty
                        // table coalesce turns the null max into 0, giving 1; with a max of 41 the
                        // new row gets 42.
                        cmdFb.CommandText = "insert into TB_PVENDA_DAVPED_FIN (pre_id,nr_seq_item,fin_id,fin_valor,itf_id) VALUES (@id,(select coalesce(max(nr_seq_item),0)+1 from TB_PVENDA_DAVPED_FIN),@idfinalizadora,@valor,@idItem); ";
                    }
                    else
                    {
                        cmdFb.CommandText = "insert into COMANDA_FIN (cmd_id,movincr,fincodig,fin_valor,fiiitem,fin_documento) VALUES (@id,(select coalesce(max(movincr),0)+1 from COMANDA_FIN),@idfinalizadora,@valor,@idItem,@documento); ";
                    }
                    cmdFb.CommandType = CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    cmdFb.Parameters.AddWithValue("@id", comandaFormaPagamento.IdComanda);
                    cmdFb.Parameters.AddWithValue("@idfinalizadora", comandaFormaPagamento.IdFormaPagamento);
                    cmdFb.Parameters.AddWithValue("@valor", comandaFormaPagamento.Valor);
                    // Must mirror the Sistema test above so each statement receives the values for
                    // its own layout; in layouts 1 and 3 the item is pinned to 1.
                    if(Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3)) {
                        cmdFb.Parameters.AddWithValue("@idItem", 1);
                        cmdFb.Parameters.AddWithValue("@documento","");
                    }
                    else
                    {
                        cmdFb.Parameters.AddWithValue("@idItem", comandaFormaPagamento.IdItemFormaPagamento);
                        cmdFb.Parameters.AddWithValue("@documento", comandaFormaPagamento.Documento);
                    }
                    // The connection is opened only after the command is fully set up, and the
                    // using blocks close it once the awaited insert finishes.
                    conn.fbConnection.Open();
                    await cmdFb.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Inserts every element of the array over one connection and one command, binding new
        /// values per element instead of rebuilding the statement.
        /// </summary>
        public async Task InsereTodasFormasPagamentoComanda(ComandaFormaPagamento[] ComandaFormaPagamentos)
        {
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3)) {
                        cmdFb.CommandText = "insert into TB_PVENDA_DAVPED_FIN (pre_id,nr_seq_item,fin_id,fin_valor,itf_id) VALUES (@id,(select coalesce(max(nr_seq_item),0)+1 from TB_PVENDA_DAVPED_FIN),@idfinalizadora,@valor,@idItem); ";
                    }
                    else
                    {
                        cmdFb.CommandText = "insert into COMANDA_FIN (cmd_id,movincr,fincodig,fin_valor,fiiitem,fin_documento) VALUES (@id,(select coalesce(max(movincr),0)+1 from COMANDA_FIN),@idfinalizadora,@valor,@idItem,@documento); ";
                    }
                    cmdFb.CommandType = CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    // Parameters are declared once with explicit types; only their Value changes
                    // inside the loop.
                    cmdFb.Parameters.Add("@id", FbDbType.Integer);
                    cmdFb.Parameters.Add("@idfinalizadora", FbDbType.Integer);
                    cmdFb.Parameters.Add("@valor", FbDbType.Numeric);
                    cmdFb.Parameters.Add("@idItem", FbDbType.Integer);
                    cmdFb.Parameters.Add("@documento", FbDbType.Integer);

                    // An empty array still opens the connection but executes nothing.
                    conn.fbConnection.Open();
                    // Elements run one statement at a time in array order, and each run
                    // re-evaluates max+1. With a current max of 10 and nothing else writing, three
                    // elements receive 11, 12 and 13.
                    foreach (ComandaFormaPagamento m in ComandaFormaPagamentos)
                    {
                        cmdFb.Parameters["@id"].Value = m.IdComanda;
                        cmdFb.Parameters["@idfinalizadora"].Value = m.IdFormaPagamento;
                        cmdFb.Parameters["@valor"].Value = m.Valor;
                        if(Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3)) {
                            cmdFb.Parameters["@idItem"].Value = 1;
                            cmdFb.Parameters["@documento"].Value = "";
                        }
                        else
                        {
                            cmdFb.Parameters["@idItem"].Value = m.IdItemFormaPagamento;
                            cmdFb.Parameters["@documento"].Value = m.Documento;
                        }
                        await cmdFb.ExecuteNonQueryAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Removes every payment row linked to the id from the table chosen by Sistema; an id with
        /// no rows deletes nothing and raises no error, since the affected count is discarded.
        /// </summary>
        public async Task ExcluiTodasFormasPagamentoComanda(int id)
        {
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3)) {
                        cmdFb.CommandText = "DELETE FROM TB_PVENDA_DAVPED_FIN WHERE pre_id = @id; ";
                    }
                    else
                    {
                        cmdFb.CommandText = "DELETE FROM COMANDA_FIN WHERE cmd_id = @id; ";
                    }
                    cmdFb.CommandType = CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    cmdFb.Parameters.AddWithValue("@id", id);
                    conn.fbConnection.Open();
                    await cmdFb.ExecuteNonQueryAsync();
                }
            }

        }

        /// <summary>
        /// Builds one instance per row by ordinal, so the SELECT feeding it must list its columns
        /// in the constructor's order; the reader is disposed when reading ends.
        /// </summary>
        private async Task<List<ComandaFormaPagamento>> ReadAllAsync(System.Data.Common.DbDataReader reader)
        {
            var ComandaFormasPagamento = new List<ComandaFormaPagamento>();
            using (reader)
            {
                while (await reader.ReadAsync())
                {
                    // Layouts 1 and 3 hold the value as a double, converted to decimal here; the
                    // other layout reads decimal directly. Column 5 is read without a null check
                    // in both branches, so it must hold a non-null string.
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3)) {
                        ComandaFormasPagamento.Add(new ComandaFormaPagamento(
                            await reader.GetFieldValueAsync<int>(0),
                            await reader.GetFieldValueAsync<int>(1),
                            await reader.GetFieldValueAsync<int>(2),
                            await reader.GetFieldValueAsync<int>(3),
                            Convert.ToDecimal(await reader.GetFieldValueAsync<double>(4)),
                            await reader.GetFieldValueAsync<string>(5)
                            ));
                    }
                    else
                    {
                        ComandaFormasPagamento.Add(new ComandaFormaPagamento(
                            await reader.GetFieldValueAsync<int>(0),
                            await reader.GetFieldValueAsync<int>(1),
                            await reader.GetFieldValueAsync<int>(2),
                            await reader.GetFieldValueAsync<int>(3),
                            await reader.GetFieldValueAsync<decimal>(4),
                            await reader.GetFieldValueAsync<string>(5)
                            ));
                    }
                }
            }
            return ComandaFormasPagamento;
        }

    }
}
