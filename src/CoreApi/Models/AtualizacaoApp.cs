/*
 * Reports the app update published in the Updates folder beside the running program.
 * ObtemAtualizacaoDisponivel reads latest.json for the version code and name, then measures and
 * hashes Solverix8.apk itself. It returns null when either file is missing, when the manifest
 * cannot be read or parsed, or when the version code is not positive.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace CoreApi.Models
{
    // O manifesto principal continua apenas com os dados essenciais da versao atual.
    public class AtualizacaoDisponivel
    {
        public int VersionCode { get; set; }
        public string? VersionName { get; set; }
        public string? Sha256 { get; set; }
        public long Tamanho { get; set; }
    }

    public static class AtualizacaoApp
    {
        // O servidor publica o APK em Updates e devolve um manifesto simples ao coletor.
        private static readonly string PastaUpdates = Path.Combine(AppContext.BaseDirectory, "Updates");
        private static readonly string CaminhoManifesto = Path.Combine(PastaUpdates, "latest.json");
        public static readonly string CaminhoApk = Path.Combine(PastaUpdates, "Solverix8.apk");

        public static AtualizacaoDisponivel? ObtemAtualizacaoDisponivel()
        {
            if (!File.Exists(CaminhoManifesto) || !File.Exists(CaminhoApk))
            {
                return null;
            }

            try
            {
                // Case-insensitive matching accepts versionCode or VersionCode; a property absent
                // from the JSON keeps its default, so a missing VersionCode becomes 0 and is
                // rejected below.
                var manifesto = JsonSerializer.Deserialize<ManifestoJson>(
                    File.ReadAllText(CaminhoManifesto),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (manifesto == null || manifesto.VersionCode <= 0)
                {
                    return null;
                }

                // O tamanho e o hash saem do arquivo publicado para evitar divergencias entre APK e manifesto.
                var apk = new FileInfo(CaminhoApk);

                return new AtualizacaoDisponivel
                {
                    VersionCode = manifesto.VersionCode,
                    VersionName = manifesto.VersionName,
                    Sha256 = CalculaSha256(CaminhoApk),
                    Tamanho = apk.Length
                };
            }
            catch
            {
                // Any failure, such as malformed JSON or an I/O error while reading or hashing the
                // APK, is caught and reported as no update available.
                return null;
            }
        }

        private static string CalculaSha256(string caminho)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(caminho))
            {
                var hash = sha256.ComputeHash(stream);
                // The 32-byte digest becomes 64 uppercase hex characters, which are then lowered,
                // giving a lowercase 64-character string.
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
        }

        private class ManifestoJson
        {
            public int VersionCode { get; set; }
            public string? VersionName { get; set; }
        }
    }
}
