/*
 * Builds the runtime configuration by merging Program.AppConfiguration with one database row.
 * CarregaConfig picks the query by Sistema. For 1 or 3 it reads the unit from TB_UNIDADE and
 * inlines configured values as literal columns. Otherwise it reads CONF_VDA with the EMPRESAS row
 * for the company. Both queries return the same ten columns in the same order, so one ReadAllAsync
 * maps either. Settings kept outside the database (ambientes, impressoras, QR code, subcategoria,
 * agrupa) are copied straight from AppConfiguration with defaults. Any exception makes the result
 * null.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Data;
using CoreApi.Connector;
using System.Threading.Tasks;
using System.Data.Common;

namespace CoreApi.Models
{
    public class Config
    {
        public Config()
        {

        }

        public Config(int qtdComandas, int idEmpresa, string nomeEmpresa, int sistema, string flagCategorias, string pesquisaPorCodigo, int categoriaAdicionais, string capturaComanda, string[] ambientes, Impressora[] impressoras, string habilitaQrCode, string habilitaSubcategoria, string agrupaImpressao, string habilitaCardapioDigital, string msgCardapioDigital)
        {
            this.QtdComandas = qtdComandas;
            this.IdEmpresa = idEmpresa;
            this.NomeEmpresa = nomeEmpresa;
            this.Sistema = sistema;
            this.FlagCategorias = flagCategorias;
            this.PesquisaPorCodigo = pesquisaPorCodigo;
            this.CategoriaAdicionais = categoriaAdicionais;
            this.CapturaComanda = capturaComanda;
            this.Ambientes = ambientes;
            this.Impressoras = impressoras;
            this.HabilitaQrCode = habilitaQrCode;
            this.HabilitaSubcategoria = habilitaSubcategoria;
            this.AgrupaImpressao = agrupaImpressao;
            this.HabilitaCardapioDigital = habilitaCardapioDigital;
            this.MsgCardapioDigital = msgCardapioDigital;
        }

        public int QtdComandas { get; set; }

        public string NomeEmpresa { get; set; }

        public int IdEmpresa { get; set; }

        public int Sistema { get; set; }

        public string FlagCategorias { get; set; }

        public string PesquisaPorCodigo { get; set; }

        public int CategoriaAdicionais { get; set; }

        public string CapturaComanda { get; set; }

        public string[] Ambientes { get; set; }

        public Impressora[] Impressoras { get; set; }

        public string HabilitaQrCode { get; set; }

        public string HabilitaSubcategoria { get; set; }

        public string AgrupaImpressao { get; set; }

        public string HabilitaCardapioDigital { get; set; }

        public string MsgCardapioDigital { get; set; }

        public async Task<Config> CarregaConfig()
        {
            try
            {
                using (Conn conn = new Conn())
                {
                    using (FbCommand cmdFb = conn.fbConnection.CreateCommand())
                    {
                        // Single quotes are doubled so each value stays inside the quoted SQL
                        // literal it is spliced into. For example, a'b becomes 'a''b'. A null
                        // value stays null, and string concatenation then turns it into an empty
                        // literal ''.
                        string pesquisaPorCodigo = Program.AppConfiguration.PesquisaPorCodigo?.Replace("'", "''");
                        string capturaComanda = Program.AppConfiguration.CapturaComanda?.Replace("'", "''");

                        if (Program.AppConfiguration.Sistema.Equals(1) || Program.AppConfiguration.Sistema.Equals(3))
                        {
                            // QtdComandas, Sistema and CategoriaAdicionais are inlined as numbers.
                            // flagcategorias is 'S' when at least one product group has gru_app
                            // 'S'. Both digital menu flags are fixed at 'N'. The row is chosen by
                            // UNI_ID = @emp.
                            cmdFb.CommandText = "SELECT " +
                                Program.AppConfiguration.QtdComandas + " as QTD_COMANDA , UNI_ID, UNI_NOME, " +
                                Program.AppConfiguration.Sistema + " as SISTEMA, case when exists (select first 1 gru_id from tb_produtos_grupo where gru_app='S') then 'S' else 'N' end as flagcategorias, '" +
                                pesquisaPorCodigo + "' as PesquisaPorCodigo, " + Program.AppConfiguration.CategoriaAdicionais +
                                " as CategoriaAdicionais ,'" + capturaComanda + "' as CapturaComanda, 'N' as HAB_CARD_DIG, 'N' as HAB_MSG_CARD_DIG " +
                                " FROM TB_UNIDADE WHERE UNI_ID = @emp";
                        }
                        else
                        {
                            // The quantity and the digital menu flags come from CONF_VDA,
                            // alongside the EMPRESAS row matched by @emp. COALESCE turns null
                            // flags into 'N'. flagcategorias is always 'S' on this path.
                            cmdFb.CommandText = "SELECT C.QTD_COMANDA_AUTOSERV, E.emp_codigo, E.emp_fantasia, " + Program.AppConfiguration.Sistema +
                                " as SISTEMA, 'S' as flagcategorias, '" + pesquisaPorCodigo + "' as PesquisaPorCodigo, " + Program.AppConfiguration.CategoriaAdicionais +
                                " as CategoriaAdicionais ,'" + capturaComanda + "' as CapturaComanda, COALESCE(C.HAB_CARD_DIG, 'N') as HAB_CARD_DIG, COALESCE(C.HAB_MSG_CARD_DIG, 'N') as HAB_MSG_CARD_DIG " +
                                " FROM CONF_VDA C , EMPRESAS E WHERE E.emp_codigo = @emp";
                        }

                        cmdFb.CommandType = CommandType.Text;
                        cmdFb.Connection = conn.fbConnection;

                        // The company id is bound as a parameter rather than concatenated. Both
                        // query texts reference it as @emp.
                        cmdFb.Parameters.AddWithValue("@emp", Program.AppConfiguration.Empresa);

                        conn.fbConnection.Open();

                        return await ReadAllAsync(await cmdFb.ExecuteReaderAsync());
                    }
                }
            }
            catch
            {
                // A failure in connecting, querying or converting a column is swallowed here, so
                // callers receive null instead of an exception and must check for it.
                return null;
            }
        }

        /// <summary>
        /// Starts from an empty Config, so a query with no rows returns an instance with zero and
        /// null fields, not null. If several rows come back, each one replaces the previous one and
        /// the last row wins.
        /// </summary>
        private async Task<Config> ReadAllAsync(DbDataReader reader)
        {
            var config = new Config();

            using (reader)
            {
                while (await reader.ReadAsync())
                {
                    // Ordinals 0 to 7 follow the SELECT lists, with null ints becoming 0 and null
                    // strings becoming "". A null Ambientes becomes an empty array, and
                    // Impressoras is passed through unchanged. The three unset flags default to
                    // "N".
                    config = new Config(
                        await reader.IsDBNullAsync(0) ? 0 : await reader.GetFieldValueAsync<int>(0),
                        await reader.IsDBNullAsync(1) ? 0 : await reader.GetFieldValueAsync<int>(1),
                        await reader.IsDBNullAsync(2) ? "" : await reader.GetFieldValueAsync<string>(2),
                        await reader.IsDBNullAsync(3) ? 0 : await reader.GetFieldValueAsync<int>(3),
                        await reader.IsDBNullAsync(4) ? "" : await reader.GetFieldValueAsync<string>(4),
                        await reader.IsDBNullAsync(5) ? "" : await reader.GetFieldValueAsync<string>(5),
                        await reader.IsDBNullAsync(6) ? 0 : await reader.GetFieldValueAsync<int>(6),
                        await reader.IsDBNullAsync(7) ? "" : await reader.GetFieldValueAsync<string>(7),
                        Program.AppConfiguration.Ambientes == null ? new string[0] : Program.AppConfiguration.Ambientes,
                        Program.AppConfiguration.Impressoras,
                        Program.AppConfiguration.HabilitaQrCode == null ? "N" : Program.AppConfiguration.HabilitaQrCode,
                        Program.AppConfiguration.HabilitaSubcategoria == null ? "N" : Program.AppConfiguration.HabilitaSubcategoria,
                        Program.AppConfiguration.AgrupaImpressao == null ? "N" : Program.AppConfiguration.AgrupaImpressao,
                        await LeFlagOuPadraoN(reader, 8),
                        await LeFlagOuPadraoN(reader, 9));
                }
            };
            return config;
        }

        /// <summary>
        /// Returns "N" for null, empty or whitespace-only values, such as "  ". Any other value is
        /// returned unchanged, so "S" stays "S".
        /// </summary>
        private static async Task<string> LeFlagOuPadraoN(DbDataReader reader, int ordinal)
        {
            if (await reader.IsDBNullAsync(ordinal))
                return "N";

            var valor = await reader.GetFieldValueAsync<string>(ordinal);
            return string.IsNullOrWhiteSpace(valor) ? "N" : valor;
        }
    }
}
