// Stand-in for the vendor's licence authority, which can't be had here: it always refuses.
namespace CoreApi.Stubs
{
    public static class AutoridadeLicenca
    {
        // Terminais liberados para a licença neste GUID, ou null quando a autoridade recusa
        public static int? Valida(string licenca, string guid) => null;
    }
}
