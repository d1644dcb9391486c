/*
 * Settings bound from the "AppConfiguration" section of the app configuration. Program binds them
 * once at startup, keeps them in a static property and registers them as options. The SQLite
 * models store a matching set of fields.
 */
namespace CoreApi
{
    public class AppConfiguration
    {
        public string ConnectionString { get; set; }
        public int Sistema { get; set; }
        public int Empresa { get; set; }
        public int QtdComandas { get; set; }
        public string PesquisaPorCodigo { get; set; }
        public string CapturaComanda { get; set; }
        public int CategoriaAdicionais { get; set; }
        public string[] Ambientes { get; set; }
        public Impressora[] Impressoras { get; set; }
        public string HabilitaQrCode { get; set; }
        public string HabilitaSubcategoria { get; set; }
        public string AgrupaImpressao { get; set; }
        public string FormaPagamentos { get; set; }
        public string Licenca { get; set; }
        public Terminal[] Terminais { get; set; }
        public string DiretorioRede { get; set; }
    }

    public class Impressora
    {
        public int IdImpressora { get; set; }
        public string Nome { get; set; }
    }

    public class Terminal
    {
        /// <summary>
        /// The lower-case name can stay as it is, because configuration binding matches keys
        /// without regard to case.
        /// </summary>
        public string chave { get; set; }
    }
}
