/*
 * Loads order SMS notification records from the TB_PVENDA_DAVPED table in Firebird. Each public
 * loader opens a Conn connection, sets a query when Sistema is 1 or 3, runs it, and passes the
 * reader to ReadAllAsync, which maps each row by column position into a new instance. The pending
 * loader returns every unsent flagged order with Enviar true. The sent loader returns at most the
 * 100 newest sent ones with Enviar false. The parameterless constructor gives an empty instance
 * through which either loader can be called.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Data;
using CoreApi.Connector;
using System.Linq;
using System.Threading.Tasks;
using System.Data.Common;

namespace CoreApi.Models
{
    public class ComandaSMS
    {
        public ComandaSMS()
        {

        }

        public ComandaSMS(int id, DateTime data, string chave, string fone, Boolean enviado, Boolean enviar)
        {
            Id = id;
            Data = data;
            Chave = chave;
            Fone = fone;
            Enviado = enviado;
            Enviar = enviar;
        }

        public int Id { set; get; }

        public DateTime Data { get; set; }

        public string Chave { get; set; }

        public string Fone { get; set; }

        public Boolean Enviado { get; set; }

        public Boolean Enviar { get; set; }

        public async Task<IEnumerable<ComandaSMS>> CarregaListaSMSNaoEnviados()
        {
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                    {
                        // Selects orders marked for SMS (pre_sms_envia 'S') whose sent flag is
                        // still null, with pre_flag_c 'N' and type 'C'. The key comes from
                        // SP_CHAVE_PVENDA_DAVPED for each pre_id, and the constant 'S' in column 5
                        // becomes Enviar true. The column order must match the ordinals read in
                        // ReadAllAsync.
                        cmdFb.CommandText = "SELECT pre_id,pre_data_emissao,(select PO_CHAVE_CFE from SP_CHAVE_PVENDA_DAVPED(pre_id)) ,pre_sms_telefone,pre_sms_enviado, 'S' as enviar FROM TB_PVENDA_DAVPED where pre_sms_envia='S' and pre_sms_enviado is null and pre_flag_c = 'N' and pre_tpo_dav_pedido = 'C' ;";
                    }

                    cmdFb.CommandType = System.Data.CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    conn.fbConnection.Open();

                    // ReadAllAsync is awaited inside both using blocks, so the connection stays
                    // open until every row has been read. ReadAllAsync disposes the reader itself.
                    return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
                }
             }
        }

        public async Task<IEnumerable<ComandaSMS>> CarregaListaSMSEnviados()
        {
            using (Conn conn = new Conn())
            {
                using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                {
                    if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                    {
                        // Keeps only orders already marked sent ('S'), newest emission date first,
                        // capped at 100 rows by FIRST 100. The constant 'N' in column 5 makes
                        // Enviar false for all of them.
                        cmdFb.CommandText = "SELECT first 100 pre_id,pre_data_emissao,(select PO_CHAVE_CFE from SP_CHAVE_PVENDA_DAVPED(pre_id)) ,pre_sms_telefone,pre_sms_enviado, 'N' as enviar FROM TB_PVENDA_DAVPED where pre_sms_envia='S' and pre_sms_enviado = 'S' and pre_flag_c = 'N' and pre_tpo_dav_pedido = 'C' order by pre_data_emissao descending ;";
                    }

                    cmdFb.CommandType = System.Data.CommandType.Text;
                    cmdFb.Connection = conn.fbConnection;
                    conn.fbConnection.Open();

                    return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
                }
             }
        }

        /// <summary>
        /// Maps columns 0 to 5 by position. A null key becomes "", and a null sent flag becomes
        /// false. The flags are true only for exactly "S", so "s" or "N" give false. Columns 0, 1,
        /// 3 and 5 are read without a null check. A query with no rows yields an empty list.
        /// </summary>
        private async Task<List<ComandaSMS>> ReadAllAsync(DbDataReader reader)
        {
            var ListaSMS = new List<ComandaSMS>();

            using (reader)
            {
                while (await reader.ReadAsync())
                {
                    ListaSMS.Add(new ComandaSMS(
                        await reader.GetFieldValueAsync<int>(0),
                        await reader.GetFieldValueAsync<DateTime>(1),
                        await reader.IsDBNullAsync(2) ? "" : await reader.GetFieldValueAsync<string>(2),
                        await reader.GetFieldValueAsync<string>(3),
                        await reader.IsDBNullAsync(4) ? false : await reader.GetFieldValueAsync<string>(4) == "S",
                        await reader.GetFieldValueAsync<string>(5) == "S"
                        ));
                }
            };
            return ListaSMS;
        }
    }
}
