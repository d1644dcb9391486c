/*
 * Checks the service routes end to end through the shared fixture. It covers version and
 * compatibility values, login and route protection, the machine GUID and licence answers, and app
 * update files from the Updates folder. It also covers the collector file routes, which are
 * limited to the configured network directory. None of these read the ERP tables, so no test calls
 * Inicia.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CoreApi.Tests;

[Collection("api")]
public class ApiTests(ApiFixture fx)
{
    [Fact]
    public async Task CheckAliveECompatibilidade()
    {
        Assert.Equal("1.0.0.0", (await fx.Json("api/CheckAlive")).ToString());
        var compat = await fx.Json("api/Compatibilidade");
        Assert.Equal(2, (int)compat["repKey"]);
        Assert.Equal(2, (int)compat["appKeyMinima"]);
    }

    [Fact]
    public async Task AutorizadorDaTokenSoAoUsuarioCertoEProtegeAsRotas()
    {
        var certo = await fx.Post("api/autorizador", new { Username = "developer", Password = "dev123" });
        // The user in the response has an empty password, so the stored hash is never sent back.
        Assert.Equal("developer", certo["user"]["role"].ToString());
        Assert.Equal("", certo["user"]["password"].ToString());
        Assert.NotEmpty(certo["token"].ToString());

        var errado = await fx.Client.PostAsJsonAsync("api/autorizador", new { Username = "developer", Password = "x" });
        Assert.Equal(HttpStatusCode.NotFound, errado.StatusCode);
        // Usuarios:1 is the second configured user. Sending its stored hash as the password fails,
        // because the login verifies the input against the hash instead of comparing the two
        // strings.
        var guardada = await fx.Client.PostAsJsonAsync("api/autorizador", new { Username = "developer", Password = Program.Configuration["Usuarios:1:Password"] });
        Assert.Equal(HttpStatusCode.NotFound, guardada.StatusCode);

        // A client made straight from the factory has no Authorization header, so protected routes
        // answer 401.
        var anonimo = await fx.Factory.CreateClient().GetAsync("api/Categorias");
        Assert.Equal(HttpStatusCode.Unauthorized, anonimo.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await fx.Client.GetAsync("api/Categorias")).StatusCode);
    }

    [Fact]
    public async Task GuidEstavelELicencaRecusada()
    {
        Assert.Equal((await fx.Json("api/Guid")).ToString(), (await fx.Json("api/Guid")).ToString());
        Assert.True(Guid.TryParse((await fx.Json("api/Guid")).ToString(), out _));
        // With no licence accepted for this machine, both the general and the per-terminal licence
        // routes answer 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await fx.Client.GetAsync("api/Licenca")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await fx.Client.GetAsync("api/LicencaApp/terminal-1")).StatusCode);
    }

    [Fact]
    public async Task AtualizacaoAppPublicaOApkDaPastaUpdates()
    {
        var pasta = Path.Combine(AppContext.BaseDirectory, "Updates");
        // Starts with no Updates folder, where the info route answers 204 and the download route
        // 404.
        if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
        Assert.Equal(HttpStatusCode.NoContent, (await fx.Client.GetAsync("api/AtualizacaoApp")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await fx.Client.GetAsync("api/AtualizacaoApp/Download")).StatusCode);

        Directory.CreateDirectory(pasta);
        var apk = new byte[] { 1, 2, 3, 4, 5 };
        File.WriteAllBytes(Path.Combine(pasta, "Solverix8.apk"), apk);
        File.WriteAllText(Path.Combine(pasta, "latest.json"), "{\"versionCode\": 7, \"versionName\": \"1.7\"}");
        try
        {
            var info = await fx.Json("api/AtualizacaoApp");
            Assert.Equal(7, (int)info["versionCode"]);
            // tamanho is the APK's byte count (5 here) and sha256 is its lower-case hex SHA-256;
            // versionCode comes from latest.json.
            Assert.Equal(5, (int)info["tamanho"]);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(apk)).ToLowerInvariant(), info["sha256"].ToString());
            Assert.Equal(apk, await fx.Client.GetByteArrayAsync("api/AtualizacaoApp/Download"));
        }
        finally
        {
            // Removed in finally so a failed assertion does not leave a published APK behind for
            // later runs.
            Directory.Delete(pasta, true);
        }
    }

    [Fact]
    public async Task ArquivosDoColetorNoDiretorioDeRede()
    {
        var dir = Directory.CreateTempSubdirectory("coleta").FullName + "/";
        // Set on the shared configuration and not restored; the trailing '/' is part of the value.
        Program.AppConfiguration.DiretorioRede = dir;
        var coleta = new[] { new { codbarr = "789", quantidade = "2", validade = "" } };

        Assert.True((bool)await fx.Post("api/SalvarArquivo", new { key = "<API_KEY>", file = "nota1.txt", coleta }));
        // A wrong key, or a name containing ../, returns false. The single-entry listing below
        // shows that neither request wrote a file.
        Assert.False((bool)await fx.Post("api/SalvarArquivo", new { key = "errada", file = "nota2.txt", coleta }));
        Assert.False((bool)await fx.Post("api/SalvarArquivo", new { key = "<API_KEY>", file = "../fora.txt", coleta }));

        var lista = (await fx.Post("api/ListarArquivos", new { key = "<API_KEY>" })).AsArray();
        Assert.Equal("nota1.txt", Assert.Single(lista)["nomearq"].ToString());
        // A wrong key returns an empty body, which Post reads as null.
        Assert.Null(await fx.Post("api/ListarArquivos", new { key = "errada" }));

        var nota = Assert.Single((await fx.Post("api/CarregarArquivo", new { key = "<API_KEY>", file = "nota1.txt" })).AsArray());
        // id is the file name without its extension; codbarr and quantidade come from the saved
        // coleta entry.
        Assert.Equal(("nota1", "789", "2"), (nota["id"].ToString(), nota["codbarr"].ToString(), nota["quantidade"].ToString()));
        // A name that climbs out of the directory gives an empty body instead of file contents.
        Assert.Null(await fx.Post("api/CarregarArquivo", new { key = "<API_KEY>", file = "/../etc/hostname.txt" }));

        var fora = Path.GetTempFileName();
        // A full path outside the directory is refused and the file stays. The fullpath taken from
        // the listing is accepted and leaves the directory empty.
        Assert.False((bool)await fx.Post("api/DeletarArquivo", new { key = "<API_KEY>", file = fora }));
        Assert.True(File.Exists(fora));
        Assert.True((bool)await fx.Post("api/DeletarArquivo", new { key = "<API_KEY>", file = lista[0]["fullpath"].ToString() }));
        Assert.Empty(Directory.GetFiles(dir));
    }
}
