namespace CoreApi.Models
{
    /// <summary>
    /// These are const, so referencing assemblies bake in the values at build time.
    /// </summary>
    public static class Compatibilidade
    {
        // Versão que esta Api almeja
        public const int VersaoCompatApi = 2;

        // Versão mínima de App aceita por esta Api.
        public const int VersaoAppExigida = 2;
    }
}
