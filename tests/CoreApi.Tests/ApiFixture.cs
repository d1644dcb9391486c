/*
 * Builds a new database file in the temp folder by running firebird.sh, then starts the API in
 * memory with WebApplicationFactory. It points the app's static configuration at that file and
 * logs in as app, so Client carries a bearer token. Every class in the api collection gets this
 * one instance, so tests share the database, the client and Program.AppConfiguration. Inicia picks
 * the ERP table family and empties the tables, Executa and Escalar run SQL directly, and Json and
 * Post go through the API. Dispose stops the host, drops pooled connections and deletes the file.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using CoreApi;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Mvc.Testing;

namespace CoreApi.Tests;

// Um banco Firebird novo, criado pelo script de stubs/, e a API em memória apontada para ele.
public class ApiFixture : IDisposable
{
    /// <summary>
    /// Inicia deletes exactly these tables, in this order, in one transaction. Rows in any table
    /// left off this list would carry over from one test to the next.
    /// </summary>
    static readonly string[] Tabelas =
    {
        "EMPRESAS", "CONF_VDA", "EMPRESAS_LOC_ESTOQUE", "EMPRESAS_LOC_EST_GRU", "GRUPOS", "SUBGRUPO", "PRODUTOS", "PRODUTOS_LOJAS",
        "COD_BARR", "CMD_PROD_NVENDA", "VENDEDORES", "PDVFIN", "PDVFII", "COMANDA_CAB", "COMANDA_ITENS", "COMANDA_FIN", "TB_UNIDADE",
        "TB_OPERADORES", "TB_FINALIZADORAS", "TB_PRODUTOS_GRUPO", "TB_PRODUTOS", "TB_PVENDA_DAVPED", "TB_PVENDA_DAVPED_ITENS", "TB_PVENDA_DAVPED_FIN"
    };

    readonly string banco = Path.Combine(Path.GetTempPath(), "coreapi-testes-" + Guid.NewGuid().ToString("N") + ".fdb");
    public WebApplicationFactory<Program> Factory { get; } = new();
    public HttpClient Client { get; }
    public string ConnectionString { get; }

    public ApiFixture()
    {
        var raiz = AppContext.BaseDirectory;
        // Climbs up from the build output folder until a stubs/firebird.sh is found. If there is
        // none anywhere, the parent becomes null and Path.Combine throws.
        while (!File.Exists(Path.Combine(raiz, "stubs", "firebird.sh")))
            raiz = Path.GetDirectoryName(raiz);
        using (var script = Process.Start("bash", new[] { Path.Combine(raiz, "stubs", "firebird.sh"), banco }))
        {
            script.WaitForExit();
            // A non-zero exit fails the fixture, so no test in the collection runs.
            Assert.Equal(0, script.ExitCode);
        }

        Client = Factory.CreateClient();
        ConnectionString = "DataSource=localhost;Port=3050;Database=" + banco + ";User=COREAPI;Password=coreapi;Charset=UTF8";
        // The connection string goes into the shared static configuration; tests that point it
        // elsewhere must put this value back.
        Program.AppConfiguration.ConnectionString = ConnectionString;

        // Blocking .Result is used because a constructor cannot await. The token is then sent on
        // every request made through Client.
        var login = Client.PostAsJsonAsync("api/autorizador", new { Username = "app", Password = "app123" }).Result;
        var token = JsonNode.Parse(login.Content.ReadAsStringAsync().Result)["token"].ToString();
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    // Escolhe a família de tabelas do ERP e começa de um banco vazio
    public void Inicia(int sistema)
    {
        Program.AppConfiguration.Sistema = sistema;
        Executa(string.Join(" ", Tabelas.Select(t => "DELETE FROM " + t + ";")));
    }

    // Executa comandos SQL separados por ';' numa só transação
    public void Executa(string sql)
    {
        using var conn = new FbConnection(ConnectionString);
        conn.Open();
        using var ft = conn.BeginTransaction();
        // The split is purely textual, so a statement must not contain ';' inside a string
        // literal.
        foreach (var comando in sql.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            new FbCommand(comando, conn, ft).ExecuteNonQuery();
        // If any command throws, Commit is never reached, so none of the batch is kept.
        ft.Commit();
    }

    public object Escalar(string sql)
    {
        using var conn = new FbConnection(ConnectionString);
        conn.Open();
        // Returns the provider's type for the first column of the first row. COUNT(*) comes back
        // as long, which is why tests compare it with 0L.
        return new FbCommand(sql, conn).ExecuteScalar();
    }

    public async Task<JsonNode> Json(string url) => JsonNode.Parse(await Client.GetStringAsync(url));

    public async Task<JsonNode> Post(string url, object corpo)
    {
        var resposta = await Client.PostAsJsonAsync(url, corpo);
        resposta.EnsureSuccessStatusCode();
        var texto = await resposta.Content.ReadAsStringAsync();
        // An empty body gives null, which lets tests assert that a route answered with nothing.
        return texto.Length == 0 ? null : JsonNode.Parse(texto);
    }

    public void Dispose()
    {
        Factory.Dispose();
        // Pooled connections would keep the database file open and make the delete fail.
        FbConnection.ClearAllPools();
        File.Delete(banco);
    }
}

/// <summary>
/// Classes in the api collection share one ApiFixture, and xUnit does not run them in parallel.
/// </summary>
[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture> { }
