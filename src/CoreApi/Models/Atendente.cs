/*
 * Loads the list of Atendente records from the Firebird database through Conn, choosing the table
 * by Program.AppConfiguration.Sistema. CarregaAtendentes builds the query, opens the connection
 * and hands the reader to ReadAllAsync, which turns each row into an Atendente by column position
 * and disposes the reader. Both queries return four columns in the same order, so one reader
 * serves either system.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Threading.Tasks;
using CoreApi.Connector;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;

namespace CoreApi.Models
{
    public class Atendente
    {
        public int Id { get; set; }
        public string Nome { get; set; }


        public string? Senha { get; set; }

        public string? PermitirRecebimento { get; set; }
        public Atendente()
        {

        }

        public Atendente(int id, string nome, string senha, string permitirRecebimento)
        {
            Id = id;
            Nome = nome;
            Senha = senha;
            PermitirRecebimento = permitirRecebimento;

        }

        public async Task<IEnumerable<Atendente>> CarregaAtendentes()
        {
            Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [CarregaAtendentes] Carregando atendentes");
            using (var conn = new Conn())
            using (var cmdFb = conn.fbConnection.CreateCommand())
            {
                // Sistema 1 or 3 reads TB_OPERADORES, which supplies no password or receipt flag,
                // so the query fills an empty senha and 'N' for PermitirRecebimento; any other
                // value reads only active VENDEDORES.
                if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                {
                    cmdFb.CommandText = "SELECT OPE_ID,OPE_NOME,'' as senha,'N' as PermitirRecebimento FROM TB_OPERADORES ORDER BY OPE_NOME";
                }
                else
                {
                    cmdFb.CommandText = "SELECT VDD_CODIGO,VDD_NOME,VDD_SENHA,VDD_HAB_RECEB_APP FROM VENDEDORES WHERE VDD_ATIVO='S' ORDER BY VDD_NOME";
                }

                cmdFb.CommandType = System.Data.CommandType.Text;
                cmdFb.Connection = conn.fbConnection;

                conn.fbConnection.Open();
                return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());

            }
        }

        private async Task<List<Atendente>> ReadAllAsync(System.Data.Common.DbDataReader reader)
        {
            var atendentes = new List<Atendente>();
            using (reader)
            {
                while (await reader.ReadAsync())
                {
                    // Columns are read by index 0 to 3, so the column order of both queries must
                    // stay id, name, password, receipt flag.
                    atendentes.Add(new Atendente(
                        await reader.GetFieldValueAsync<int>(0),
                        await reader.GetFieldValueAsync<string>(1),
                        await reader.GetFieldValueAsync<string>(2),
                        await reader.GetFieldValueAsync<string>(3)
                    ));
                }
            }
            return atendentes;
        }

    }

}
