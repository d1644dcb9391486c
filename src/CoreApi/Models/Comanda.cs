/*
 * Reads and writes comanda header rows in a Firebird database, choosing between the
 * TB_PVENDA_DAVPED tables (when Program.AppConfiguration.Sistema is 1 or 3) and the
 * COMANDA_CAB/COMANDA_ITENS tables (all other values). Each method opens its own Conn, builds one
 * parameterised command, and runs it. The multi-step writes, GravaComanda and TransferirComanda,
 * run inside one Firebird transaction. A comanda is locked by writing a user string into flag_usu
 * or pre_md5 (TravaComanda / TravaComandaById) and unlocked by DestravaComanda. GravaComanda runs
 * at most once per Requisicoes row in a local SQLite context, which TravaComandaById can create.
 * Every read method funnels its reader through ReadAllAsync, so the SELECT column order in both
 * table layouts must stay aligned with that method's indexes.
 */
using CoreApi.Connector;
using CoreApi.Data;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace CoreApi.Models
{
    /// <summary>
    /// Serves both as the data shape returned to callers and as the host of the database
    /// operations; most operations are instance methods that ignore the instance's own state and
    /// act only on their arguments.
    /// </summary>
    public class Comanda
    {
        /// <summary>
        /// Leaves every property at its default, so Id is 0, which InsereComandaOffLine and
        /// TravaComanda treat as "no row yet, generate a new id".
        /// </summary>
        public Comanda()
        {

        }

        /// <summary>
        /// Parameter order mirrors the column order read by ReadAllAsync (indexes 0 to 12, then 13
        /// for mesa); mesa is optional because the TB_PVENDA_DAVPED layout has no such column and
        /// passes null. IdRequisicao is not set here.
        /// </summary>
        public Comanda(int id, int numero, DateTime data, int idAtendente, int idCliente, float subTotal,
            float desconto, float total, string cancelado, string status, string travada, int idComandaPai, int numeroComandaPai, int? mesa = null)
        {
            Id = id;
            Numero = numero;
            Data = data;
            IdAtendente = idAtendente;
            IdCliente = idCliente;
            SubTotal = subTotal;
            Desconto = desconto;
            Total = total;
            Cancelado = cancelado;
            Status = status;
            Travada = travada;
            IdComandaPai = idComandaPai;
            NumeroComandaPai = numeroComandaPai;
            Mesa = mesa;
        }

        /// <summary>
        /// Primary key of the header row: cmd_id in COMANDA_CAB or pre_id in TB_PVENDA_DAVPED. 0
        /// means the row has not been created yet.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Comanda number as seen by users; ComandaIdPeloNumero and the QR-code path of
        /// ComandaIdByTag look a row up by this value rather than by Id.
        /// </summary>
        public int Numero { get; set; }

        public DateTime Data { get; set; }

        /// <summary>
        /// Read from vdd_codigo or ven_id; TravaComanda also turns it into the lock string written
        /// to the row.
        /// </summary>
        public int IdAtendente { get; set; }

        public int IdCliente { get; set; }

        public float SubTotal { get; set; }

        public float Desconto { get; set; }

        public float Total { get; set; }

        /// <summary>
        /// Holds flag_c / pre_flag_c; the queries here treat a row whose flag is '*' as closed and
        /// skip it.
        /// </summary>
        public string Cancelado { get; set; }

        /// <summary>
        /// Holds flag_p / pre_flag_p, filtered the same way as Cancelado.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Lock owner string read from flag_usu, or from pre_md5 for the TB_PVENDA_DAVPED layout;
        /// ReadAllAsync turns NULL into "".
        /// </summary>
        public string Travada { get; set; }

        /// <summary>
        /// Key of the Requisicoes row in the SQLite context; GravaComanda refuses to write when no
        /// row with this key exists. It is never read from Firebird, so the caller must fill it in.
        /// </summary>
        public long IdRequisicao { get; set; }

        /// <summary>
        /// Read from cmd_id_ref; GravaComanda writes it back there when Sistema is 2, and stores
        /// NULL when it is 0.
        /// </summary>
        public int IdComandaPai { get; set; }

        /// <summary>
        /// Numero of the parent row, taken from the self-join in the COMANDA_CAB queries; always 0
        /// for the TB_PVENDA_DAVPED layout.
        /// </summary>
        public int NumeroComandaPai { get; set; }

        /// <summary>
        /// Table number; only the COMANDA_CAB layout fills it, and a non-null value makes
        /// CarregaComandaPorComandaIdEntrega return the whole table's pending comandas.
        /// </summary>
        public int? Mesa { get; set; }

        /// <summary>
        /// Writes a complete COMANDA_CAB header in a single statement, outside any transaction and
        /// regardless of Sistema.
        /// </summary>
        public async Task InsereComandaOffLine(Comanda comanda)
        {
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                // With Id 0 the key comes from a subselect of max(cmd_id)+1 inside the INSERT
                // itself and no @id parameter is bound; otherwise the caller's Id is used as is.
                // Example: existing ids 1..41 and Id 0 gives cmd_id 42.
                cmdFb.CommandText = "INSERT into COMANDA_CAB (cmd_id,numero,data,vdd_codigo,cli_codigo,subtotal,desconto,valor_total,flag_c,flag_p,flag_usu) VALUES (" +
                    (comanda.Id.Equals(0) ? "(select coalesce(max(cmd_id),0)+1 from comanda_cab)" : "@id")
                    + ",@numero,@data,@idatendente,@idcliente,@subtotal,@desconto,@total,@cancelado,@status,@travada); ";

                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;
                // @id is bound only when it appears in the SQL text, matching the choice made
                // while building CommandText.
                if (!comanda.Id.Equals(0))
                {
                    cmdFb.Parameters.AddWithValue("@id", comanda.Id);
                }
                cmdFb.Parameters.AddWithValue("@numero", comanda.Numero);
                cmdFb.Parameters.AddWithValue("@data", comanda.Data);
                cmdFb.Parameters.AddWithValue("@idatendente", comanda.IdAtendente);
                cmdFb.Parameters.AddWithValue("@idcliente", comanda.IdCliente);
                cmdFb.Parameters.AddWithValue("@subtotal", comanda.SubTotal);
                cmdFb.Parameters.AddWithValue("@desconto", comanda.Desconto);
                cmdFb.Parameters.AddWithValue("@total", comanda.Total);
                cmdFb.Parameters.AddWithValue("@cancelado", comanda.Cancelado);
                cmdFb.Parameters.AddWithValue("@status", comanda.Status);
                cmdFb.Parameters.AddWithValue("@travada", comanda.Travada);

                // The connection is opened only after the command is fully built; the command was
                // created from the same connection, so no re-binding is needed.
                conn.fbConnection.Open();

                await cmdFb.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Writes the items and refreshes the header total, at most once per request. The
        /// Requisicoes row moves from 'N' to 'P' before the Firebird work, then to 'S' with Retorno
        /// true after commit, or back to 'N' with Retorno false on failure. A repeat call for a
        /// request already at 'S' returns the stored Retorno without touching Firebird. A repeat
        /// call while it is still 'P' throws RequisicaoEmProcessamentoException. It returns false
        /// when no request row exists or when a Firebird error occurs.
        /// </summary>
        public async Task<Boolean> GravaComanda(Comanda comanda, ComandaItens[] comandaItens)
        {

            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Iniciando Gravação Comanda ... ");
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Comanda:" + JsonConvert.SerializeObject(comanda));

            // The SQLite context lives for the whole method because MarcaRequisicao later saves
            // the same tracked reqComanda through it.
            await using var Context = new SQLiteDbContext();
            var reqComanda = await Context.Requisicoes.FindAsync(comanda.IdRequisicao);

            if(reqComanda == null)
            {
                Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Comanda Número [" + comanda.Numero.ToString() + "] sem numero de requisição não gravou ");
                return false;
            }

            // Conditional update used as a claim: only one caller can change 'N' to 'P', and the
            // affected-row count tells whether this call won. It goes straight to SQL, so the
            // tracked entity is not updated by it.
            var atualiza = await Context.Database.ExecuteSqlInterpolatedAsync($"UPDATE Requisicoes SET Executada = 'P' WHERE Id = {comanda.IdRequisicao} AND Executada = 'N'");

            // The claim failed, so the status in memory is stale; reloading it shows whether
            // another call is still running ('P') or has already finished.
            if(atualiza == 0)
            {
                await Context.Entry(reqComanda).ReloadAsync();

                if("P".Equals(reqComanda.Executada))
                {
                    Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Comanda Número [" + comanda.Numero.ToString() + "] Requisição [" + comanda.IdRequisicao.ToString() + "] ainda em processamento, não gravou de novo");
                    throw new RequisicaoEmProcessamentoException(comanda.IdRequisicao);
                }

                Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Comanda Número [" + comanda.Numero.ToString() + "] já executada anteriormente Requisição [" + comanda.IdRequisicao.ToString() + "]");
                return reqComanda.Retorno;
            }
            else
            {
                // Brings the tracked entity in line with the row just changed by raw SQL, so a
                // later Update in MarcaRequisicao does not write back the old 'N'.
                reqComanda.Executada = "P";
            }

            // Set only after Commit returns; the catch filters below use it so that a failure
            // after the commit is not treated as a failed write.
            bool commitou = false;

            try
            {
                using (Conn conn = new Conn())
                {
                    conn.fbConnection.Open();

                    using (var ft = conn.fbConnection.BeginTransaction())
                    using (var cmdFb = conn.fbConnection.CreateCommand())
                    {
                        try
                        {
                            cmdFb.CommandType = System.Data.CommandType.Text;
                            cmdFb.Connection = conn.fbConnection;
                            cmdFb.Transaction = ft;

                            cmdFb.Parameters.Clear();
                            // @id is bound once and stays in the collection for both the sum query
                            // and the header update below, which add their own parameters to it.
                            cmdFb.Parameters.AddWithValue("@id", comanda.Id);

                            var itens = new ComandaItens();

                            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Iniciando Gravação dos Itens Comanda Número[" + comanda.Numero.ToString() + "] - ID[" + comanda.Id.ToString() + "]");

                            // Items are written through the same transaction object, so they
                            // commit or roll back together with the header update.
                            await itens.InsereTodosItensComanda(comandaItens, ft);

                            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Finalizou Gravação dos Itens Comanda Número[" + comanda.Numero.ToString() + "] - ID[" + comanda.Id.ToString() + "]");


                            // By default the header total is the SubTotal the caller sent; only
                            // Sistema 4 replaces it with a value recomputed from the stored items.
                            var subTotal = comanda.SubTotal;

                            if (Program.AppConfiguration.Sistema.Equals(4))
                            {
                                // coalesce turns "no items" into 0 instead of NULL. Items whose
                                // flag_c is '*' are left out of the sum.
                                cmdFb.CommandText = "select coalesce(sum(valor_total),0) from comanda_itens where cmd_id = @id and ((flag_c<>'*') or (flag_c is null)) ;";
                                // ExecuteScalar returns a boxed decimal, which must be unboxed to
                                // decimal before it can be narrowed to float; a direct (float)
                                // cast of the object would throw.
                                subTotal = (float)(decimal)await cmdFb.ExecuteScalarAsync();
                            }

                            if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                            {
                                // In both layouts the same @subtotal is written to the subtotal
                                // and the total columns, so any discount on the row is not
                                // subtracted here.
                                cmdFb.CommandText = "UPDATE TB_PVENDA_DAVPED set pre_sub_total = @subtotal, pre_vlr_total = @subtotal WHERE pre_id = @id; ";
                            }
                            else if (Program.AppConfiguration.Sistema.Equals(2))
                            {
                                cmdFb.CommandText = "UPDATE COMANDA_CAB set subtotal = @subtotal, valor_total = @subtotal, cmd_id_ref = @cmdIdRef  WHERE cmd_id = @id; ";
                            }
                            else
                            {
                                cmdFb.CommandText = "UPDATE COMANDA_CAB set subtotal = @subtotal, valor_total = @subtotal WHERE cmd_id = @id; ";
                            }

                            // Parameters are bound by name when the command runs, so adding
                            // @subtotal after choosing CommandText works for every branch.
                            cmdFb.Parameters.AddWithValue("@subtotal", subTotal);

                            if (Program.AppConfiguration.Sistema.Equals(2))
                            {
                                // The type is set explicitly so the parameter can carry DBNull
                                // without one being inferred from a value.
                                cmdFb.Parameters.Add("@cmdIdRef", FbDbType.Integer);

                                // An IdComandaPai of 0 stands for "no parent" and is stored as
                                // NULL rather than as 0.
                                if(comanda.IdComandaPai == 0)
                                {
                                    cmdFb.Parameters["@cmdIdRef"].Value = DBNull.Value;
                                }
                                else
                                {
                                    cmdFb.Parameters["@cmdIdRef"].Value = comanda.IdComandaPai;
                                }
                            }
                            

                            await cmdFb.ExecuteNonQueryAsync();

                            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Atualizou Comanda Número[" + comanda.Numero.ToString() + "] - ID[" + comanda.Id.ToString() + "] - Valor[" + comanda.SubTotal.ToString() + "]");

                            // Everything before this point can still roll back; commitou is set
                            // only after Commit returns.
                            ft.Commit();

                            commitou = true;
                        }
                        catch (Exception)
                        {
                            // Rollback errors are swallowed so that the original exception is the
                            // one rethrown.
                            if (!commitou)
                            {
                                try
                                {
                                    ft.Rollback();
                                }
                                catch
                                {

                                }
                            }
                            throw;
                        }
                    }
                }

                // Reached only after the transaction has committed and the connection has been
                // disposed.
                Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Finalizou Gravação da Comanda Número[" + comanda.Numero.ToString() + "] - ID[" + comanda.Id.ToString() + "]");

                // MarcaRequisicao logs and swallows its own errors, so a failure to record 'S'
                // does not change the true result.
                await MarcaRequisicao(Context, reqComanda, "S", true, comanda);

                return true;
            }
            catch (Exception ex) when (!commitou)
            {
                Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Falha ao gravar comanda " + JsonConvert.SerializeObject(comanda));
                Console.Error.WriteLine(ex);

                await MarcaRequisicao(Context, reqComanda, "N", false, comanda);

                // Firebird errors become a false result; any other exception is rethrown after the
                // request has been reset.
                if (ex is FbException)
                {
                    return false;
                }

                throw;
            }
        }

        /// <summary>
        /// Sets the request status and stored result and saves them through the caller's context.
        /// Any exception is logged and not rethrown, so callers go on as though the save had
        /// worked.
        /// </summary>
        private static async Task MarcaRequisicao(SQLiteDbContext context, Requisicoes requisicoes, string executada, bool retorno, Comanda comanda)
        {
            try
            {
                requisicoes.Executada = executada;
                requisicoes.Retorno = retorno;
                context.Update(requisicoes);

                await context.SaveChangesAsync();
            }
            catch(Exception ex)
            {
                Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Falha ao marcar Requisição [" + requisicoes.Id.ToString() + "] como '"+ executada + "' Comanda Número[" + comanda.Numero.ToString() + "]");
                Console.Error.WriteLine(ex);
            }
        }

        /// <summary>
        /// Removes the header only when it has no item rows; the NOT EXISTS guard makes the call do
        /// nothing on a comanda that still has items.
        /// </summary>
        public async Task ExcluiComanda(int id)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Excluindo Comanda ID[" + id.ToString() + "] vazia ");
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {

                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "DELETE FROM TB_PVENDA_DAVPED where pre_id = @id and not exists (select first 1 * from TB_PVENDA_DAVPED_ITENS where pre_id = @id);  ";
                }
                else
                {
                    cmdFb.CommandText = "DELETE FROM COMANDA_CAB WHERE cmd_id = @id and not exists (select first 1 * from comanda_itens where cmd_id = @id); ";
                }

                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@id", id);

                conn.fbConnection.Open();

                await cmdFb.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Locks a comanda for IdAtendente. With Id 0 it first creates an empty header (zero
        /// totals, both flags 'N') and returns the new id from RETURNING. With a non-zero Id it
        /// only writes the lock column and returns the affected-row count. Callers therefore get a
        /// key in one case and a count in the other.
        /// </summary>
        public async Task<int> TravaComanda(Comanda comanda)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Travando Comanda Número[" + comanda.Numero.ToString() + "]");
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Comanda: " + JsonConvert.SerializeObject(comanda));
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                cmdFb.Parameters.Clear();

                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    if (comanda.Id.Equals(0))
                    {
                    // The key is max(pre_id)+1 computed inside the INSERT; the row is created with
                    // type 'C', which the TB_PVENDA_DAVPED queries in this class filter on.
                    cmdFb.CommandText = "INSERT INTO TB_PVENDA_DAVPED(pre_id, pre_nr_dav_pedido, pre_data_emissao, pre_flag_c, pre_flag_p, pre_tpo_dav_pedido, ven_id, pre_md5,pre_sub_total,pre_desconto,pre_acrescimo,pre_vlr_total) "+
                        "VALUES ((select coalesce(max(pre_id),0)+1 from TB_PVENDA_DAVPED),@numero,@data,'N','N','C',@idatendente,@trava,0,0,0,0) RETURNING pre_id";
                    }
                    else
                    {
                        cmdFb.CommandText = "UPDATE TB_PVENDA_DAVPED set pre_md5 = @trava where pre_id = @id;";
                    }
                }
                else
                {
                    if (comanda.Id.Equals(0))
                    {
                    cmdFb.CommandText = "INSERT INTO COMANDA_CAB (cmd_id,numero,data,flag_c,flag_p,vdd_codigo,flag_usu,subtotal,desconto,valor_total) " +
                        "VALUES ((select coalesce(max(cmd_id),0)+1 from comanda_cab),@numero,@data,'N','N',@idatendente,@trava,0,0,0) RETURNING cmd_id  ; ";
                    }
                    else
                    {
                        cmdFb.CommandText = "UPDATE COMANDA_CAB set flag_usu = @trava where cmd_id = @id ;";
                    }
                }

                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;
                if (!comanda.Id.Equals(0))
                {
                    cmdFb.Parameters.AddWithValue("@id", comanda.Id);
                }
                else
                {
                    cmdFb.Parameters.AddWithValue("@numero", comanda.Numero);
                    // Only the date part is stored; the time of day is set to midnight.
                    cmdFb.Parameters.AddWithValue("@data", comanda.Data.Date);
                    cmdFb.Parameters.AddWithValue("@idatendente", comanda.IdAtendente);
                }

                // The lock string depends on the layout. Example: IdAtendente 7 gives "USU07" in
                // pre_md5 but "7" in flag_usu; 123 gives "USU123", since PadLeft only pads up to
                // two characters.
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.Parameters.AddWithValue("@trava", "USU" + comanda.IdAtendente.ToString().PadLeft(2, '0'));
                }
                else
                {
                    cmdFb.Parameters.AddWithValue("@trava", comanda.IdAtendente.ToString());
                }
                conn.fbConnection.Open();

                // The same Id test as when the SQL was chosen decides how the command runs, so an
                // INSERT always goes through ExecuteScalar to read its RETURNING value.
                if(!comanda.Id.Equals(0))
                {
                    return await cmdFb.ExecuteNonQueryAsync();
                }
                else
                {
                    // Unboxing to int requires the returned key column to come back as an Int32.
                    var idComanda = (int)await cmdFb.ExecuteScalarAsync();
                    Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "Travou nova Comanda com ID[" + idComanda.ToString() + "] Comanda: " + JsonConvert.SerializeObject(comanda));
                    return idComanda; 
                }
            }
        }

        /// <summary>
        /// Writes the lock string for an existing id, then optionally opens a request for a later
        /// GravaComanda. The UPDATE skips rows flagged '*' (and, for COMANDA_CAB, rows with
        /// fat_antec 'S'). Its row count is not checked, so a request is created even when nothing
        /// was locked. Returns the new request id, or 0 when novaRequisicao is false.
        /// </summary>
        public static async Task<long> TravaComandaById(int id, string usuario, bool novaRequisicao)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Travando Comanda ID[" + id.ToString() + "]");
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "UPDATE TB_PVENDA_DAVPED set pre_md5 = @usuario where pre_id = @id  and ((pre_flag_p<>'*') or (pre_flag_p is null)) and  ((pre_flag_c<>'*') or (pre_flag_c is null));";
                }
                else
                {
                    cmdFb.CommandText = "UPDATE COMANDA_CAB SET FLAG_USU = @usuario where cmd_id = @id and ((flag_p<>'*') or (flag_p is null)) and  ((flag_c<>'*') or (flag_c is null)) and ((fat_antec<>'S') or (fat_antec is null)); ";
                }

                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@id", id);
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    // Same padding rule as TravaComanda: usuario "5" becomes "USU05".
                    cmdFb.Parameters.AddWithValue("@usuario", "USU" + usuario.PadLeft(2,'0'));
                }
                else
                {
                    cmdFb.Parameters.AddWithValue("@usuario", usuario);
                }
                

                conn.fbConnection.Open();

                await cmdFb.ExecuteNonQueryAsync();

            }

            if (novaRequisicao)
            {
                using (SQLiteDbContext Context = new SQLiteDbContext())
                {
                    // A new request starts at 'N', the only state from which GravaComanda's claim
                    // can succeed; Id is filled in by SaveChangesAsync.
                    var req = new Requisicoes();
                    req.Executada = "N";
                    Context.Requisicoes.Add(req);
                    await Context.SaveChangesAsync();
                    return req.Id;
                }
            }
            return 0;             
        }

        /// <summary>
        /// Clears the lock (pre_md5 set to '', flag_usu set to NULL) under the same open-row guards
        /// as locking. It then drops the request, but only if it was never claimed.
        /// </summary>
        public async Task DestravaComanda(int id, long idRequisicao)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Destravando Comanda ID[" + id.ToString() + "]");
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                if(Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "UPDATE TB_PVENDA_DAVPED set pre_md5 = '' where pre_id = @id  and ((pre_flag_p<>'*') or (pre_flag_p is null)) and  ((pre_flag_c<>'*') or (pre_flag_c is null));";
                }
                else
                {
                    cmdFb.CommandText = "UPDATE COMANDA_CAB SET FLAG_USU = null where cmd_id = @id and ((flag_p<>'*') or (flag_p is null)) and  ((flag_c<>'*') or (flag_c is null)) and ((fat_antec<>'S') or (fat_antec is null)); ";
                }

                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@id", id);

                conn.fbConnection.Open();

                await cmdFb.ExecuteNonQueryAsync();
                
            }

            // Only a request still at 'N' is deleted; one at 'P' or 'S' is kept, so GravaComanda's
            // record of a run or its stored result stays in place.
            if(idRequisicao > 0)
            {
                using (SQLiteDbContext Context = new SQLiteDbContext())
                {
                    var req = await Context.Requisicoes.FindAsync(idRequisicao);
                    if(req != null && req.Executada.Equals("N"))
                    {
                        Context.Requisicoes.Remove(req);
                        await Context.SaveChangesAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Always updates TB_PVENDA_DAVPED, whatever the Sistema. The flag becomes "S" or "N", and
        /// when nfp is false the document column is overwritten with "" rather than left as it was.
        /// </summary>
        public async Task GravaSMSNFP(int id, Boolean enviaSMS, string fone, Boolean nfp, string cpfcnpj)
        {
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                cmdFb.CommandText = "UPDATE TB_PVENDA_DAVPED SET PRE_SMS_TELEFONE = @fone, PRE_SMS_ENVIA = @sms, PRE_CPF_CNPJ = @nfp where pre_id = @id; ";

                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@id", id);
                cmdFb.Parameters.AddWithValue("@fone", fone);
                cmdFb.Parameters.AddWithValue("@sms", enviaSMS ? "S" : "N");
                cmdFb.Parameters.AddWithValue("@nfp", nfp ? cpfcnpj : "");

                conn.fbConnection.Open();

                await cmdFb.ExecuteNonQueryAsync();

            }
        }

        /// <summary>
        /// Stores the caller's string as the sent status in TB_PVENDA_DAVPED as given, with no
        /// checks on it.
        /// </summary>
        public async Task GravaSMSEnviado(int id, string enviado)
        {
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                cmdFb.CommandText = "UPDATE TB_PVENDA_DAVPED SET PRE_SMS_ENVIADO = @enviado where pre_id = @id; ";

                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@id", id);
                cmdFb.Parameters.AddWithValue("@enviado", enviado);
                conn.fbConnection.Open();

                await cmdFb.ExecuteNonQueryAsync();

            }
        }

        /// <summary>
        /// Marks an open comanda with 'E' in its printed column; the "is null" guard means an
        /// already-marked row is not changed, so repeat calls have no further effect.
        /// </summary>
        public async Task ExtratoComanda(int id)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Solicitando Impressão Extrato Comanda ID[" + id.ToString() + "]");
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "UPDATE TB_PVENDA_DAVPED set pre_impresso = 'E' where pre_id = @id  and pre_impresso is null and ((pre_flag_p<>'*') or (pre_flag_p is null)) and  ((pre_flag_c<>'*') or (pre_flag_c is null));";
                }
                else
                {
                    cmdFb.CommandText = "UPDATE COMANDA_CAB SET impresso = 'E' where cmd_id = @id and impresso is null and ((flag_p<>'*') or (flag_p is null)) and  ((flag_c<>'*') or (flag_c is null)) and ((fat_antec<>'S') or (fat_antec is null)); ";
                }

                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@id", id);

                conn.fbConnection.Open();

                await cmdFb.ExecuteNonQueryAsync();

            }
        }

        /// <summary>
        /// Changes only items of group id whose flag_i is 'G', setting them to 'N'; items with any
        /// other flag are left as they are.
        /// </summary>
        public async Task ImpressaoGrupoComanda(int id)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Solicitando Impressão do Grupo Comanda ID[" + id.ToString() + "]");
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                cmdFb.CommandText = "UPDATE COMANDA_ITENS SET flag_i = 'N' where cmd_imp_grupo = @id and flag_i = 'G'; ";
                

                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@id", id);

                conn.fbConnection.Open();

                await cmdFb.ExecuteNonQueryAsync();

            }
        }

        /// <summary>
        /// Acts only when Sistema is 1 or 3. With idComandaNew 0 it just renumbers the old comanda.
        /// Otherwise it merges the old comanda into the new one: it adds the totals, appends the
        /// items after the new comanda's highest sequence, and deletes the old items and header.
        /// For other Sistema values it commits an empty transaction and still returns true. Only
        /// FbException is caught, rolled back and turned into false.
        /// </summary>
        public async Task<Boolean> TransferirComanda(int idComandaOld, int idComandaNew, int numeroNew)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Iniciando Transferência Para Nova Comanda Número[" + numeroNew.ToString() + "] ID Anterior [" + idComandaOld.ToString() + "] para nova Comanda ID [" + idComandaNew.ToString() + "]");
            using (Conn conn = new Conn())
            {
                conn.fbConnection.Open();

                using (var ft = conn.fbConnection.BeginTransaction())
                using (var cmdFb = conn.fbConnection.CreateCommand())
                {
                    try
                    { 
                        cmdFb.CommandType = System.Data.CommandType.Text;
                        cmdFb.Connection = conn.fbConnection;
                        cmdFb.Transaction = ft;

                        if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                        {
                            if (idComandaNew.Equals(0))
                            {
                                cmdFb.Parameters.Clear();
                                cmdFb.Parameters.AddWithValue("@idOld", idComandaOld);
                                cmdFb.Parameters.AddWithValue("@numeroNew", numeroNew);

                                // The guards limit renumbering to open type-'C' rows; if none
                                // match, nothing changes and the method still reports success.
                                cmdFb.CommandText = "UPDATE TB_PVENDA_DAVPED set pre_nr_dav_pedido = @numeroNew where pre_id = @idOld and ((pre_flag_p<>'*') or (pre_flag_p is null)) and  ((pre_flag_c<>'*') or (pre_flag_c is null)) and (pre_tpo_dav_pedido = 'C') ;";
                                await cmdFb.ExecuteNonQueryAsync();
                            }
                            else
                            {
                                // CarregaComanda opens its own connection and does not see this
                                // transaction; First throws InvalidOperationException when no open
                                // row is returned, and that exception is not an FbException so it
                                // is not caught below.
                                var comandaAtual = await CarregaComanda(idComandaOld);

                                var comandaInfo = comandaAtual.First();

                                // Adds the old amounts to the new row's current values instead of
                                // replacing them.
                                cmdFb.CommandText = "UPDATE TB_PVENDA_DAVPED set pre_sub_total = pre_sub_total + @subTotal, pre_desconto = pre_desconto + @desconto, pre_vlr_total = pre_vlr_total + @total where pre_id = @idNew ;";
                                cmdFb.Parameters.Clear();
                                cmdFb.Parameters.AddWithValue("@idNew", idComandaNew);
                                cmdFb.Parameters.AddWithValue("@subTotal", comandaInfo.SubTotal);
                                cmdFb.Parameters.AddWithValue("@desconto", comandaInfo.Desconto);
                                cmdFb.Parameters.AddWithValue("@total", comandaInfo.Total);
                                await cmdFb.ExecuteNonQueryAsync();

                                cmdFb.CommandText = "SELECT COALESCE(MAX(ITE_NR_SEQ_ITEM),0) FROM TB_PVENDA_DAVPED_ITENS where pre_id = @idNew ; ";
                                cmdFb.Parameters.Clear();

                                cmdFb.Parameters.AddWithValue("@idNew", idComandaNew);
                                // Numbering for moved items continues after this value, and the
                                // cast needs the scalar to be an Int32.
                                int ordem = (int)await cmdFb.ExecuteScalarAsync();

                                // Holds the new sequence of the most recent item whose
                                // Produto_id_ref pointed to itself; later items that point to a
                                // parent are redirected to it.
                                int produto_id_ref = 0;

                                ComandaItens comandaItens = new ComandaItens();
                                var itensAtual = await comandaItens.CarregaItensComanda(idComandaOld);

                                // Example: new comanda's max sequence 5; old items A(Ordem 1, ref
                                // 1), B(Ordem 2, ref 1), C(Ordem 3, ref 0). A becomes 6 with ref
                                // 6, B becomes 7 with ref 6, C becomes 8 with ref left at 0. A
                                // child takes the latest parent seen, so the loaded order matters.
                                foreach (var item in itensAtual)
                                {
                                    item.IdComanda = idComandaNew;
                                    ordem++;
                                    if(item.Produto_id_ref == item.Ordem)
                                    {
                                        produto_id_ref = ordem;
                                    }
                                    // The item's old sequence is kept as text in Observacao before
                                    // Ordem is overwritten.
                                    item.Observacao = item.Ordem.ToString();
                                    item.Ordem = ordem;

                                    if(item.Produto_id_ref > 0)
                                    {
                                        item.Produto_id_ref = produto_id_ref;
                                    }
                                }

                                Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Iniciando Gravação Itens Transferência Nova Comanda Número[" + numeroNew.ToString() + "] ID Anterior [" + idComandaOld.ToString() + "] para nova Comanda ID [" + idComandaNew.ToString() + "]");
                                // Runs in the same transaction as the deletes below, so a failure
                                // there leaves both comandas as they were.
                                await comandaItens.TransfereTodosItensComanda(itensAtual.ToArray(), ft, idComandaOld);
                                Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Finalizou Gravação Itens Transferência Nova Comanda Número[" + numeroNew.ToString() + "] ID Anterior [" + idComandaOld.ToString() + "] para nova Comanda ID [" + idComandaNew.ToString() + "]");

                                cmdFb.Parameters.Clear();
                                cmdFb.Parameters.AddWithValue("@idOld", idComandaOld);
                                // Items are deleted before the header, and the @idOld binding is
                                // reused by the header delete.
                                cmdFb.CommandText = "DELETE FROM TB_PVENDA_DAVPED_ITENS WHERE pre_id = @idOld ;";
                                await cmdFb.ExecuteNonQueryAsync();

                                cmdFb.CommandText = "DELETE FROM TB_PVENDA_DAVPED WHERE pre_id = @idOld ;";
                                await cmdFb.ExecuteNonQueryAsync();
                            }
                        }

                        ft.Commit();
                        Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Finalizou Transferência Para Nova Comanda Número[" + numeroNew.ToString() + "] ID Anterior [" + idComandaOld.ToString() + "] para nova Comanda ID [" + idComandaNew.ToString() + "]");
                        return true;
                    }
                    catch (FbException ex)
                    {
                        Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Falha ao Transferir Para Nova Comanda Número[" + numeroNew.ToString() + "] ID Anterior [" + idComandaOld.ToString() + "] para nova Comanda ID [" + idComandaNew.ToString() + "]");
                        Console.Error.WriteLine(ex);
                        ft.Rollback();
                        return false;
                    }
                }


            }
        }

        /// <summary>
        /// Lists every open comanda. For Sistema 1 or 3 the left join on TB_PVENDA_DAVPED_FIN with
        /// "is null" drops rows that already have a FIN row, and constant zeros fill the parent
        /// columns so ReadAllAsync can read the same positions in both layouts.
        /// </summary>
        public async Task<IEnumerable<Comanda>> CarregaComandas()
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[CarregaComandas] Carregando Todas as Comandas");
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {

                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "SELECT PD.pre_id,pre_nr_dav_pedido,pre_data_emissao,ven_id,cli_id,pre_sub_total,pre_desconto,pre_vlr_total,pre_flag_c,pre_flag_p,pre_md5 as flag_usu,0 as idcomandapai, 0 as numerocomandapai FROM TB_PVENDA_DAVPED PD left join TB_PVENDA_DAVPED_FIN PDF on PDF.pre_id = PD.pre_id where PD.pre_flag_p ='N' and PD.pre_flag_c = 'N' and PD.pre_tpo_dav_pedido = 'C' and PDF.pre_id is null ;";
                }
                else
                {
                    // The self-join on cmd_id_ref supplies the parent's numero; a LEFT join keeps
                    // comandas with no parent, which read back with 0 in both parent fields.
                    cmdFb.CommandText = "SELECT cc.cmd_id,cc.numero,cc.data,cc.vdd_codigo,cc.cli_codigo,cc.subtotal,cc.desconto,cc.valor_total,  cc.flag_c,cc.flag_p,cc.flag_usu,cc.cmd_id_ref,ccPai.numero as numeropai,cc.mesa  FROM COMANDA_CAB cc LEFT JOIN COMANDA_CAB ccPai on ccPai.cmd_id = cc.cmd_id_ref WHERE ((cc.flag_p<>'*') or (cc.flag_p is null)) and  ((cc.flag_c<>'*') or (cc.flag_c is null)) and ((cc.fat_antec<>'S') or (cc.fat_antec is null)) order by cc.numero ;";
                }
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;
                conn.fbConnection.Open();

                return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
            }
        }

        /// <summary>
        /// Same as CarregaComandas, but only rows whose lock column is set: NULL or '' in pre_md5,
        /// or NULL in flag_usu, counts as unlocked. The COMANDA_CAB branch has no ORDER BY.
        /// </summary>
        public async Task<IEnumerable<Comanda>> CarregaComandasTravadas()
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[CarregaComandasTravadas] Carregando Todas as Comandas Travadas");
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "SELECT PD.pre_id,pre_nr_dav_pedido,pre_data_emissao,ven_id,cli_id,pre_sub_total,pre_desconto,pre_vlr_total,pre_flag_c,pre_flag_p,pre_md5 as flag_usu,0 as idcomandapai, 0 as numerocomandapai FROM TB_PVENDA_DAVPED PD left join TB_PVENDA_DAVPED_FIN PDF on PDF.pre_id = PD.pre_id where PD.pre_flag_p ='N' and PD.pre_flag_c = 'N' and PD.pre_tpo_dav_pedido = 'C' and PDF.pre_id is null and coalesce(PD.pre_md5,'') <> '' ;";
                }
                else
                {
                    cmdFb.CommandText = "SELECT cc.cmd_id,cc.numero,cc.data,cc.vdd_codigo,cc.cli_codigo,cc.subtotal,cc.desconto,cc.valor_total,  cc.flag_c,cc.flag_p,cc.flag_usu,cc.cmd_id_ref,ccPai.numero as numeropai,cc.mesa  FROM COMANDA_CAB cc LEFT JOIN COMANDA_CAB ccPai on ccPai.cmd_id = cc.cmd_id_ref WHERE cc.FLAG_USU IS NOT NULL  and ((cc.flag_p<>'*') or (cc.flag_p is null)) and  ((cc.flag_c<>'*') or (cc.flag_c is null)) and ((cc.fat_antec<>'S') or (cc.fat_antec is null));";
                }
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;
                conn.fbConnection.Open();

                return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
            }
        }

        /// <summary>
        /// Returns zero or one open comanda by key. Unlike CarregaComandas, the TB_PVENDA_DAVPED
        /// branch does not exclude rows that have a FIN row.
        /// </summary>
        public async Task<IEnumerable<Comanda>> CarregaComanda(int id)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[CarregaComanda(int id)] Carregando a Comanda ID["+ id.ToString()+"]");
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "SELECT pre_id,pre_nr_dav_pedido,pre_data_emissao,ven_id,cli_id,pre_sub_total,pre_desconto,pre_vlr_total,pre_flag_c,pre_flag_p,pre_md5 as flag_usu,0 as idcomandapai, 0 as numerocomandapai FROM TB_PVENDA_DAVPED where pre_id = @id and pre_flag_p ='N' and pre_flag_c = 'N' and pre_tpo_dav_pedido = 'C' ;";
                }
                else
                {
                    cmdFb.CommandText = "SELECT cc.cmd_id,cc.numero,cc.data,cc.vdd_codigo,cc.cli_codigo,cc.subtotal,cc.desconto,cc.valor_total,  cc.flag_c,cc.flag_p,cc.flag_usu,cc.cmd_id_ref,ccPai.numero as numeropai,cc.mesa  FROM COMANDA_CAB cc LEFT JOIN COMANDA_CAB ccPai on ccPai.cmd_id = cc.cmd_id_ref WHERE cc.cmd_id = @id and ((cc.flag_p<>'*') or (cc.flag_p is null)) and  ((cc.flag_c<>'*') or (cc.flag_c is null)) and ((cc.fat_antec<>'S') or (cc.fat_antec is null));";
                }
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@id", id);

                conn.fbConnection.Open();

                return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
            }
        }

        /// <summary>
        /// Key and lock string of a comanda found by its number; id 0 means none was found.
        /// </summary>
        public struct RetComandaIdPeloNumero
        {
            public int id;
            public string travada;
        }

        /// <summary>
        /// Takes the first open row with the given numero. When there is no row the result is id 0
        /// and an empty travada. A NULL lock reads as DBNull, whose ToString is "".
        /// </summary>
        public async Task<RetComandaIdPeloNumero> ComandaIdPeloNumero(int numero)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[ComandaIdPeloNumero(int numero)] Buscando ID da Comanda Número[" + numero.ToString() + "]");

            RetComandaIdPeloNumero ret;
            ret.id = 0;
            ret.travada = "";

            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "SELECT pre_id as id,pre_md5 as travada FROM TB_PVENDA_DAVPED where pre_nr_dav_pedido = @numero and pre_flag_p ='N' and pre_flag_c = 'N' and pre_tpo_dav_pedido = 'C' ;";
                }
                else
                {
                    cmdFb.CommandText = "SELECT cmd_id as id,flag_usu as travada FROM COMANDA_CAB WHERE NUMERO = @numero and ((flag_p<>'*') or (flag_p is null)) and  ((flag_c<>'*') or (flag_c is null)) and ((fat_antec<>'S') or (fat_antec is null));";
                }
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@numero", numero);

                conn.fbConnection.Open();

                using (var fdr = await cmdFb.ExecuteReaderAsync())
                {
                    // Only the first row is read; if several open rows share the number, the rest
                    // are ignored.
                    if (fdr.Read())
                    {
                        if (fdr[0] == null)
                        {
                            ret.id = 0;
                            ret.travada = "";
                            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[ComandaIdPeloNumero(int numero)] Leu ID mas não encontrou da Comanda Número[" + numero.ToString() + "]");
                        }
                        else
                        {
                            ret.id = (int)fdr[0];
                            ret.travada = fdr[1].ToString();
                            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[ComandaIdPeloNumero(int numero)] Retornou ID[" + ret.id.ToString() + "] Comanda Número[" + numero.ToString() + "] - " + JsonConvert.SerializeObject(ret));
                        }
                        return ret;
                    }

                    Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[ComandaIdPeloNumero(int numero)] Não Leu ID da Comanda Número[" + numero.ToString() + "]");
                    ret.id = 0;
                    ret.travada = "";
                }

                return ret;
            }
        }

        /// <summary>
        /// Key, number and lock of a comanda found by tag; id 0 means none was found.
        /// </summary>
        public struct RetComandaIdByTag
        {
            public int id;
            public int numero;
            public string travada;
        }

        /// <summary>
        /// Always queries COMANDA_CAB, whatever the Sistema. When HabilitaQrCode is "S" and the tag
        /// parses as an int, the tag is matched against numero; otherwise the raw string is matched
        /// against nro_chip. Example: with "S", tag "123" looks up numero 123; tag "12X", or any
        /// tag when the setting is not "S", looks up nro_chip.
        /// </summary>
        public async Task<RetComandaIdByTag> ComandaIdByTag(string tag)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[ComandaIdByTag(int numero)] Buscando ID da Comanda TAG Número[" + tag + "]");

            Boolean QrCode = false;
            var iTag = 0;

            if(Program.AppConfiguration.HabilitaQrCode.Equals("S"))
            {
                if(int.TryParse(tag, out iTag))
                {
                    QrCode = true;
                }
            }

            RetComandaIdByTag ret;
            ret.id = 0;
            ret.numero = 0;
            ret.travada = "";

            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();

                if (QrCode)
                {
                    // In QR-code mode the parsed integer is bound, so leading zeros in the tag do
                    // not affect the match.
                    cmdFb.CommandText = "SELECT cmd_id as id,numero,flag_usu as travada FROM COMANDA_CAB WHERE numero = @numero and ((flag_p<>'*') or (flag_p is null)) and  ((flag_c<>'*') or (flag_c is null)) and ((fat_antec<>'S') or (fat_antec is null));";
                    cmdFb.Parameters.AddWithValue("@numero", iTag);
                }
                else
                {
                    cmdFb.CommandText = "SELECT cmd_id as id,numero,flag_usu as travada FROM COMANDA_CAB WHERE nro_chip = @numero and ((flag_p<>'*') or (flag_p is null)) and  ((flag_c<>'*') or (flag_c is null)) and ((fat_antec<>'S') or (fat_antec is null));";
                    cmdFb.Parameters.AddWithValue("@numero", tag);
                }


                conn.fbConnection.Open();

                using (var fdr = await cmdFb.ExecuteReaderAsync())
                {
                    if (fdr.Read())
                    {
                        if (fdr[0] == null)
                        {
                            ret.id = 0;
                            ret.numero = 0;
                            ret.travada = "";
                            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[ComandaIdByTag(int numero)] Leu ID mas não encontrou Comanda TAG Número[" + tag + "]");
                        }
                        else
                        {
                            ret.id = (int)fdr[0];
                            // Unboxing assumes numero comes back as an Int32.
                            ret.numero = (int)fdr[1];
                            ret.travada = fdr[2].ToString();
                            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[ComandaIdByTag(int numero)] Retornou ID[" + ret.id.ToString() + "] Comanda TAG Número[" + tag + "] - " + JsonConvert.SerializeObject(ret));
                        }
                        return ret;
                    }

                    Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[ComandaIdByTag(int numero)] Não Leu ID da Comanda TAG Número[" + tag + "]");
                    ret.id = 0;
                    ret.numero = 0;
                    ret.travada = "";
                }

                return ret;
            }
        }

        /// <summary>
        /// Looks the chip number up in RES_PULSEIRAS and returns its id. ExecuteScalar returns null
        /// when no row matches, which is turned into 0.
        /// </summary>
        public async Task<int> ComandaPelaTAG(int numero)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[ComandaPelaTAG(int numero)] Buscando Comanda pela TAG Número[" + numero.ToString() + "]");
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                cmdFb.CommandText = "SELECT id FROM RES_PULSEIRAS WHERE NRO_CHIP = @numero;";
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@numero", numero);

                conn.fbConnection.Open();

                var id = await cmdFb.ExecuteScalarAsync();
                
                return id == null ? 0 : Convert.ToInt32(id);
            }
        }

        /// <summary>
        /// For Sistema 1 or 3, idGrupo is treated as a single pre_id, the same as CarregaComanda.
        /// Otherwise it returns the open children whose cmd_id_ref equals idGrupo, ordered by
        /// cmd_id; the INNER join requires the parent row to exist, and the parent itself is not in
        /// the result.
        /// </summary>
        public async Task<IEnumerable<Comanda>> CarregaComandaPeloGrupo(int idGrupo)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[CarregaComandaPeloGrupo(int idGrupo)] Carregando a ComandaGrupo IDGRUPO[" + idGrupo.ToString() + "]");
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "SELECT pre_id,pre_nr_dav_pedido,pre_data_emissao,ven_id,cli_id,pre_sub_total,pre_desconto,pre_vlr_total,pre_flag_c,pre_flag_p,pre_md5 as flag_usu,0 as idcomandapai, 0 as numerocomandapai FROM TB_PVENDA_DAVPED where pre_id = @id and pre_flag_p ='N' and pre_flag_c = 'N' and pre_tpo_dav_pedido = 'C' ;";
                }
                else
                {
                    cmdFb.CommandText = "SELECT cc.cmd_id,cc.numero,cc.data,cc.vdd_codigo,cc.cli_codigo,cc.subtotal,cc.desconto,cc.valor_total,  cc.flag_c,cc.flag_p,cc.flag_usu,cc.cmd_id_ref,ccPai.numero as numeropai,cc.mesa FROM COMANDA_CAB cc INNER JOIN COMANDA_CAB ccPai on ccPai.cmd_id = cc.cmd_id_ref WHERE cc.cmd_id_ref = @id and ((cc.flag_p<>'*') or (cc.flag_p is null)) and  ((cc.flag_c<>'*') or (cc.flag_c is null)) and ((cc.fat_antec<>'S') or (cc.fat_antec is null)) ORDER BY cc.cmd_id;";
                }
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@id", idGrupo);

                conn.fbConnection.Open();

                return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
            }
        }

        /// <summary>
        /// Sets or clears the table number on COMANDA_CAB for any Sistema; a null mesa is stored as
        /// NULL.
        /// </summary>
        public async Task AtualizaMesa(int idComanda, int? mesa)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Atualizando Mesa Comanda ID[" + idComanda.ToString() + "]");
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                cmdFb.CommandText = "UPDATE COMANDA_CAB SET mesa = @mesa WHERE cmd_id = @id;";
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@id", idComanda);

                // The explicit Integer type lets the parameter carry DBNull when mesa is null.
                cmdFb.Parameters.Add("@mesa", FbDbType.Integer);
                cmdFb.Parameters["@mesa"].Value = mesa.HasValue ? (object)mesa.Value : DBNull.Value;

                conn.fbConnection.Open();
                await cmdFb.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns open comandas at the table that have at least one item whose STATUS_COZ is in
        /// ComandaItens.StatusCozAguardandoEntrega. For Sistema 1 or 3 it returns an empty list
        /// without querying.
        /// </summary>
        public async Task<IEnumerable<Comanda>> CarregaComandaPorMesa(int mesa)
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[CarregaComandaPorMesa(int mesa)] Carregando Comandas da Mesa[" + mesa.ToString() + "]");

            if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
            {
                return new List<Comanda>();
            }

            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                // StatusCozAguardandoEntrega is pasted into the SQL text after IN, so it must
                // already be a complete parenthesised SQL list.
                cmdFb.CommandText = "SELECT cc.cmd_id,cc.numero,cc.data,cc.vdd_codigo,cc.cli_codigo,cc.subtotal,cc.desconto,cc.valor_total,  cc.flag_c,cc.flag_p,cc.flag_usu,cc.cmd_id_ref,ccPai.numero as numeropai,cc.mesa FROM COMANDA_CAB cc LEFT JOIN COMANDA_CAB ccPai on ccPai.cmd_id = cc.cmd_id_ref WHERE cc.mesa = @mesa and ((cc.flag_p<>'*') or (cc.flag_p is null)) and  ((cc.flag_c<>'*') or (cc.flag_c is null)) and ((cc.fat_antec<>'S') or (cc.fat_antec is null)) and exists (select 1 from COMANDA_ITENS ci where ci.cmd_id = cc.cmd_id and ci.STATUS_COZ IN " + ComandaItens.StatusCozAguardandoEntrega + ") order by cc.numero;";
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@mesa", mesa);

                conn.fbConnection.Open();

                return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
            }
        }

        /// <summary>
        /// Resolves the tag through ComandaIdByTag (numero or chip) and hands the key on; an
        /// unmatched tag gives an empty list.
        /// </summary>
        public async Task<IEnumerable<Comanda>> CarregaComandaPorTagEntrega(string tag)
        {
            var comandaId = await ComandaIdByTag(tag);
            if (comandaId.id <= 0)
            {
                return new List<Comanda>();
            }

            return await CarregaComandaPorComandaIdEntrega(comandaId.id);
        }

        /// <summary>
        /// When the comanda has a table, the result is every pending comanda at that table, which
        /// may leave out this comanda if it has no pending items. Without a table, the result is
        /// this comanda alone when it has pending items, and empty otherwise. Sistema 1 or 3 always
        /// gives empty.
        /// </summary>
        public async Task<IEnumerable<Comanda>> CarregaComandaPorComandaIdEntrega(int id)
        {
            if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
            {
                return new List<Comanda>();
            }

            var comandaAtual = await CarregaComanda(id);
            var comanda = comandaAtual.FirstOrDefault();
            // This test runs before the null check, and ?. makes it false for a missing comanda,
            // which then falls through to the empty result below.
            if (comanda?.Mesa != null)
            {
                return await CarregaComandaPorMesa(comanda.Mesa.Value);
            }

            if (comanda == null || !await TemItensAguardandoEntrega(id))
            {
                return new List<Comanda>();
            }

            return comandaAtual;
        }

        /// <summary>
        /// Counts the comanda's items whose STATUS_COZ is in the same list used by
        /// CarregaComandaPorMesa; any count above 0 is true.
        /// </summary>
        private async Task<bool> TemItensAguardandoEntrega(int idComanda)
        {
            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                cmdFb.CommandText = "select count(*) from COMANDA_ITENS where cmd_id = @id and STATUS_COZ IN " + ComandaItens.StatusCozAguardandoEntrega + ";";
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();
                cmdFb.Parameters.AddWithValue("@id", idComanda);

                conn.fbConnection.Open();

                return Convert.ToInt32(await cmdFb.ExecuteScalarAsync()) > 0;
            }
        }

        /// <summary>
        /// Number and chip tag of an open COMANDA_CAB row.
        /// </summary>
        public struct RetComandasAbertas
        {
            public int numero;
            public string tag;
        }

        /// <summary>
        /// Lists the number and nro_chip of every open COMANDA_CAB row, in no set order and for any
        /// Sistema.
        /// </summary>
        public async Task<List<RetComandasAbertas>> ComandasAbertas()
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + "[ComandasAbertas()] Buscando Comandas Abertas");

            List<RetComandasAbertas> ret = new List<RetComandasAbertas>();

            using (Conn conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                cmdFb.CommandText = "SELECT numero,NRO_CHIP as tag FROM COMANDA_CAB WHERE ((flag_p<>'*') or (flag_p is null)) and ((flag_c<>'*') or (flag_c is null)) and ((fat_antec<>'S') or (fat_antec is null));";
                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                cmdFb.Parameters.Clear();

                conn.fbConnection.Open();

                var fdr = await cmdFb.ExecuteReaderAsync();

                while (await fdr.ReadAsync())
                {
                    ret.Add(new RetComandasAbertas
                    {
                        numero = await fdr.GetFieldValueAsync<int>(0),
                        tag = await fdr.GetFieldValueAsync<string>(1)
                    });
                }

                return ret;
            }
        }
        
        /// <summary>
        /// Builds Comanda objects from a reader whose columns 0 to 12 (and 13 for COMANDA_CAB)
        /// follow the constructor's order, then disposes the reader. Columns 0 to 2 must not be
        /// NULL. Other NULLs become 0 or "". Monetary columns are read as double for Sistema 1 or 3
        /// and as decimal otherwise, then narrowed to float. GetFieldValueAsync needs the exact
        /// provider type, so each SELECT's column types must match this layout.
        /// </summary>
        private async Task<List<Comanda>> ReadAllAsync(DbDataReader reader)
        {
            var comandas = new List<Comanda>();

            // Disposing the reader here frees the caller's command and connection, so callers pass
            // the reader straight in.
            using (reader)
            {

                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    while (await reader.ReadAsync())
                    {
                        var comanda = new Comanda(
                        id: await reader.GetFieldValueAsync<int>(0),
                        numero: await reader.GetFieldValueAsync<int>(1),
                        data: await reader.GetFieldValueAsync<DateTime>(2),
                        idAtendente: await reader.IsDBNullAsync(3) ? 0 : await reader.GetFieldValueAsync<int>(3),
                        idCliente: await reader.IsDBNullAsync(4) ? 0 : await reader.GetFieldValueAsync<int>(4),
                        subTotal: await reader.IsDBNullAsync(5) ? 0 : (float)await reader.GetFieldValueAsync<double>(5),
                        desconto: await reader.IsDBNullAsync(6) ? 0 : (float)await reader.GetFieldValueAsync<double>(6),
                        total: await reader.IsDBNullAsync(7) ? 0 : (float)await reader.GetFieldValueAsync<double>(7),
                        cancelado: await reader.IsDBNullAsync(8) ? "" : await reader.GetFieldValueAsync<string>(8),
                        status: await reader.IsDBNullAsync(9) ? "" : await reader.GetFieldValueAsync<string>(9),
                        travada: await reader.IsDBNullAsync(10) ? "" : await reader.GetFieldValueAsync<string>(10),
                        idComandaPai: await reader.IsDBNullAsync(11) ? 0 : await reader.GetFieldValueAsync<int>(11),
                        numeroComandaPai: await reader.IsDBNullAsync(12) ? 0 : await reader.GetFieldValueAsync<int>(12),
                        mesa: null);
                        comandas.Add(comanda);
                    }

                }
                else
                {

                    while (await reader.ReadAsync())
                    {
                        var comanda = new Comanda(
                        id: await reader.GetFieldValueAsync<int>(0),
                        numero: await reader.GetFieldValueAsync<int>(1),
                        data: await reader.GetFieldValueAsync<DateTime>(2),
                        idAtendente: await reader.IsDBNullAsync(3)? 0: await reader.GetFieldValueAsync<int>(3),
                        idCliente: await reader.IsDBNullAsync(4) ? 0 : await reader.GetFieldValueAsync<int>(4),
                        subTotal: await reader.IsDBNullAsync(5) ? 0 : (float)await reader.GetFieldValueAsync<decimal>(5),
                        desconto: await reader.IsDBNullAsync(6) ? 0 : (float)await reader.GetFieldValueAsync<decimal>(6),
                        total: await reader.IsDBNullAsync(7) ? 0 : (float)await reader.GetFieldValueAsync<decimal>(7),
                        cancelado: await reader.IsDBNullAsync(8) ? "" : await reader.GetFieldValueAsync<string>(8),
                        status: await reader.IsDBNullAsync(9) ? "" : await reader.GetFieldValueAsync<string>(9),
                        travada: await reader.IsDBNullAsync(10) ? "" : await reader.GetFieldValueAsync<string>(10),
                        idComandaPai: await reader.IsDBNullAsync(11) ? 0 : await reader.GetFieldValueAsync<int>(11),
                        numeroComandaPai: await reader.IsDBNullAsync(12) ? 0 : await reader.GetFieldValueAsync<int>(12),
                        mesa: await reader.IsDBNullAsync(13) ? (int?)null : await reader.GetFieldValueAsync<int>(13));
                        comandas.Add(comanda);
                    }
                }
            }
            return comandas;
        }
    }
}
