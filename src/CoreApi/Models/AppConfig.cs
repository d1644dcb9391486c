/*
 * Entity classes stored through the SQLite context. AppConfig holds the scalar settings and owns
 * three lists of child rows, and each child points back through AppConfigId, which EF Core pairs
 * with the parent's Id by naming convention.
 */
namespace CoreApi.Models
{
    public class AppConfig
    {
        public int Id { get; set; }
        public int Sistema { get; set; }
        public int Empresa { get; set; }
        public int QtdComandas { get; set; }
        public string PesquisaPorCodigo { get; set; }
        public string CapturaComanda { get; set; }
        public int CategoriaAdicionais { get; set; }
        public string HabilitaQrCode { get; set; }
        public string HabilitaSubcategoria { get; set; }
        public string AgrupaImpressao { get; set; }
        public string FormaPagamentos { get; set; }
        public string Licenca { get; set; }
        /// <summary>
        /// A string rather than a DateTime, matching its TEXT column, so nothing is parsed or
        /// converted on load.
        /// </summary>
        public string UpdatedAtUtc { get; set; }
        /// <summary>
        /// These lists are null on a loaded AppConfig unless the query includes them, because
        /// nothing here sets up lazy loading.
        /// </summary>
        public List<AppConfigAmbiente> Ambientes { get; set; }
        public List<AppConfigImpressora> Impressoras { get; set; }
        public List<AppConfigTerminal> Terminais { get; set; }
    }

    public class AppConfigAmbiente
    {
        public int Id { get; set; }
        public int AppConfigId { get; set; }
        public string Nome { get; set; }
    }

    public class AppConfigImpressora
    {
        public int Id { get; set; }
        public int AppConfigId { get; set; }
        public int IdImpressora { get; set; }
        public string Nome { get; set; }
    }

    public class AppConfigTerminal
    {
        public int Id { get; set; }
        public int AppConfigId { get; set; }
        public int IdTerminal { get; set; }
        public string Chave { get; set; }
        public string Descricao { get; set; }
    }
}
