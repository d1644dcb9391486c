/*
 * Integration tests drive the comanda HTTP endpoints through the shared api fixture. Each test
 * passes a system number to fx.Inicia and seeds rows with the SQL script for that layout, then
 * checks JSON replies or raw column values read back with fx.Escalar. Comandas2 fills COMANDA_CAB
 * and COMANDA_ITENS, which the tests pair with systems 2 and 4, while Comandas1 fills the
 * TB_PVENDA_DAVPED tables of system 1, so each endpoint is checked against both layouts. The lock,
 * unlock and save tests also read and write Requisicoes rows directly, to see how the API marks a
 * save request as pending, executed or gone.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using CoreApi.Data;
using CoreApi.Models;

namespace CoreApi.Tests;

/// <summary>
/// Tests in one xUnit collection share the fixture and do not run in parallel with each other,
/// which is what lets a test flip the static Program.AppConfiguration and restore it afterwards.
/// </summary>
[Collection("api")]
public class ComandaTests(ApiFixture fx)
{
    // Comandas 1 (aberta, mesa 3, chip AB12), 2 (travada por 7), 3 (paga), 4 (cancelada), 5 (faturada antes), 6 e 7 (do grupo da 1)
    const string Comandas2 = @"INSERT INTO VENDEDORES VALUES (7, 'Joao', '1', 'S', 'S'); INSERT INTO PRODUTOS VALUES (100, 'Coca Cola', 1, 5, NULL, 'A', NULL);
        INSERT INTO COMANDA_CAB (CMD_ID, NUMERO, DATA, SUBTOTAL, FLAG_C, FLAG_P, NRO_CHIP, MESA) VALUES (1, 10, '2026-12-10', 15, 'N', 'N', 'AB12', 3);
        INSERT INTO COMANDA_CAB (CMD_ID, NUMERO, DATA, FLAG_C, FLAG_P, FLAG_USU) VALUES (2, 11, '2026-12-10', 'N', 'N', '7');
        INSERT INTO COMANDA_CAB (CMD_ID, NUMERO, DATA, FLAG_C, FLAG_P) VALUES (3, 12, '2026-12-10', 'N', '*');
        INSERT INTO COMANDA_CAB (CMD_ID, NUMERO, DATA, FLAG_C, FLAG_P) VALUES (4, 13, '2026-12-10', '*', 'N');
        INSERT INTO COMANDA_CAB (CMD_ID, NUMERO, DATA, FLAG_C, FLAG_P, FAT_ANTEC) VALUES (5, 14, '2026-12-10', 'N', 'N', 'S');
        INSERT INTO COMANDA_CAB (CMD_ID, NUMERO, DATA, FLAG_C, FLAG_P, CMD_ID_REF) VALUES (6, 15, '2026-12-10', 'N', 'N', 1);
        INSERT INTO COMANDA_CAB (CMD_ID, NUMERO, DATA, FLAG_C, FLAG_P, CMD_ID_REF) VALUES (7, 16, '2026-12-10', 'N', 'N', 1);
        INSERT INTO COMANDA_ITENS (CMD_ID, MOVINCR, CODIPRO, QUANT, PRECO_UN, VALOR_TOTAL, FLAG_C, VDD_CODIGO, STATUS_COZ) VALUES (1, 1, 100, 2, 7.5, 15, 'N', 7, 'Pronto');
        INSERT INTO COMANDA_ITENS (CMD_ID, MOVINCR, CODIPRO, QUANT, PRECO_UN, VALOR_TOTAL, FLAG_C) VALUES (6, 1, 100, 1, 7.5, 7.5, 'N');
        INSERT INTO COMANDA_ITENS (CMD_ID, MOVINCR, CODIPRO, QUANT, PRECO_UN, VALOR_TOTAL, FLAG_C) VALUES (7, 1, 100, 1, 4, 4, 'N');
        INSERT INTO COMANDA_ITENS (CMD_ID, MOVINCR, CODIPRO, QUANT, PRECO_UN, VALOR_TOTAL, FLAG_C) VALUES (7, 2, 100, 3, 4, 12, 'N')";

    // Pedidos 1 (aberto, travado por USU03, com um item), 2 (aberto, com um item pesado: 2 + código 5012 + ...), 3 (pago), 4 (cancelado)
    const string Comandas1 = @"INSERT INTO TB_PRODUTOS VALUES (500, 'X-Burguer', 4, 20, 18, '1'); INSERT INTO TB_PRODUTOS VALUES (50128, 'Queijo kg', 4, 50, 0, '2');
        INSERT INTO TB_PVENDA_DAVPED_ITENS (PRE_ID, ITE_NR_SEQ_ITEM, PRO_ID, ITE_QTD_ITEM, ITE_VLR_UNIT, ITE_VLR_TOTAL_ITEM) VALUES (2, 1, 2501200012345, 0.5, 50, 25);
        INSERT INTO TB_PVENDA_DAVPED (PRE_ID, PRE_NR_DAV_PEDIDO, PRE_DATA_EMISSAO, PRE_SUB_TOTAL, PRE_FLAG_C, PRE_FLAG_P, PRE_TPO_DAV_PEDIDO, PRE_MD5) VALUES (1, 30, '2026-12-10', 18, 'N', 'N', 'C', 'USU03');
        INSERT INTO TB_PVENDA_DAVPED (PRE_ID, PRE_NR_DAV_PEDIDO, PRE_DATA_EMISSAO, PRE_FLAG_C, PRE_FLAG_P, PRE_TPO_DAV_PEDIDO, PRE_MD5) VALUES (2, 31, '2026-12-10', 'N', 'N', 'C', '');
        INSERT INTO TB_PVENDA_DAVPED (PRE_ID, PRE_NR_DAV_PEDIDO, PRE_DATA_EMISSAO, PRE_FLAG_C, PRE_FLAG_P, PRE_TPO_DAV_PEDIDO) VALUES (3, 32, '2026-12-10', 'N', 'N', 'C');
        INSERT INTO TB_PVENDA_DAVPED_FIN VALUES (3, 1, 1, 10, 1);
        INSERT INTO TB_PVENDA_DAVPED (PRE_ID, PRE_NR_DAV_PEDIDO, PRE_DATA_EMISSAO, PRE_FLAG_C, PRE_FLAG_P, PRE_TPO_DAV_PEDIDO) VALUES (4, 33, '2026-12-10', '*', 'N', 'C');
        INSERT INTO TB_PVENDA_DAVPED_ITENS (PRE_ID, ITE_NR_SEQ_ITEM, PRO_ID, ITE_QTD_ITEM, ITE_VLR_UNIT, ITE_VLR_TOTAL_ITEM, ITE_FLAG_C) VALUES (1, 1, 500, 1, 18, 18, 'N')";

    /// <summary>
    /// Projects the "id" of each element of a JSON array, in reply order, so the asserts also check
    /// the order the endpoint returns.
    /// </summary>
    static IEnumerable<int> Ids(JsonNode lista) => lista.AsArray().Select(x => (int)x["id"]);

    /// <summary>
    /// Builds one item payload for product 100 and attendant 7 with quantity 1, using total as both
    /// the unit and the total price. novo is the FlagNovo value, "S" for an item to insert and "N"
    /// for one already stored, and refe fills Produto_id_ref.
    /// </summary>
    static object Item(int comanda, int ordem, string novo, int refe = 0, float total = 7.5f) =>
        new { IdComanda = comanda, Ordem = ordem, Produto_id = 100, Quantidade = 1, ValorUnitario = total, ValorTotal = total, Cancelado = "N", Impresso = "N", FlagNovo = novo, Produto_id_ref = refe, IdAtendente = 7 };

    /// <summary>
    /// Reads a request row straight from the database so a test can see what the API wrote into it;
    /// null means the row no longer exists.
    /// </summary>
    static Requisicoes Requisicao(long id)
    {
        // Each helper opens and disposes its own context, so it reads what the API committed
        // rather than entities cached from an earlier call.
        using var ctx = new SQLiteDbContext();
        return ctx.Requisicoes.Find(id);
    }

    static long NovaRequisicao(string executada)
    {
        using var ctx = new SQLiteDbContext();
        // The Executada value is the state the test wants: "S" for an already executed request and
        // "P" for one still running.
        var req = new Requisicoes { Executada = executada };
        ctx.Requisicoes.Add(req);
        // SaveChanges fills in the generated Id, which is why the id is read only after saving.
        ctx.SaveChanges();
        return req.Id;
    }

    [Fact]
    public async Task ComandasAbertasTravadasEItens()
    {
        fx.Inicia(2);
        fx.Executa(Comandas2);
        // Comandas 3, 4 and 5 are left out (paid, cancelled and billed in advance), while comanda
        // 2 stays listed even though it is locked.
        Assert.Equal(new[] { 1, 2, 6, 7 }, Ids(await fx.Json("api/Comanda")));
        var comanda = Assert.Single((await fx.Json("api/Comanda/1")).AsArray());
        Assert.Equal((10, 15f, 3), ((int)comanda["numero"], (float)comanda["subTotal"], (int)comanda["mesa"]));
        // A paid comanda yields an empty array rather than an error.
        Assert.Empty((await fx.Json("api/Comanda/3")).AsArray());
        Assert.Equal(new[] { 2 }, Ids(await fx.Json("api/Comanda/GetTravadas")));
        // Comanda 5 is also excluded here: the count is 4 and the first entry carries the chip
        // AB12 as its tag.
        Assert.Equal(("AB12", 4), ((await fx.Json("api/Comanda/ComandasAbertas"))[0]["tag"].ToString(), (await fx.Json("api/Comanda/ComandasAbertas")).AsArray().Count));
        var item = Assert.Single((await fx.Json("api/Comanda/1/Item")).AsArray());
        // The item reply joins the product description and the attendant name from VENDEDORES code
        // 7.
        Assert.Equal(("Coca Cola", "Joao", 2f), (item["descricao"].ToString(), item["nomeAtendente"].ToString(), (float)item["quantidade"]));

        fx.Inicia(1);
        fx.Executa(Comandas1);
        // Pedido 3 is left out because it has a payment row in TB_PVENDA_DAVPED_FIN, even though
        // its PRE_FLAG_P is still 'N'.
        Assert.Equal(new[] { 1, 2 }, Ids(await fx.Json("api/Comanda")));
        Assert.Equal("USU03", (await fx.Json("api/Comanda/1"))[0]["travada"].ToString());
        // Pedido 2 has an empty PRE_MD5, so only pedido 1 counts as locked.
        Assert.Equal(new[] { 1 }, Ids(await fx.Json("api/Comanda/GetTravadas")));
        Assert.Equal("X-Burguer", (await fx.Json("api/Comanda/1/Item"))[0]["descricao"].ToString());
        // The weighed item of pedido 2 still gets its product description, even though its PRO_ID
        // is not a TB_PRODUTOS key.
        Assert.Equal("Queijo kg", (await fx.Json("api/Comanda/2/Item"))[0]["descricao"].ToString());
    }

    [Fact]
    public async Task IdDaComandaPeloNumeroEPelaTag()
    {
        fx.Inicia(2);
        fx.Executa(Comandas2);
        Assert.Equal("{\"id\":2,\"travada\":\"7\"}", (await fx.Json("api/Comanda/ComandaIdPeloNumero/11")).ToJsonString());
        // Number 12 belongs to the paid comanda 3, so the reply holds id 0 and an empty lock, not
        // a 404.
        Assert.Equal("{\"id\":0,\"travada\":\"\"}", (await fx.Json("api/Comanda/ComandaIdPeloNumero/12")).ToJsonString());
        Assert.Equal(1, (int)(await fx.Json("api/Comanda/ComandaIdByTag/AB12"))["id"]);
        // With the QR code option off, only the chip is matched, so 10, the comanda number of
        // comanda 1, finds nothing.
        Assert.Equal(0, (int)(await fx.Json("api/Comanda/ComandaIdByTag/10"))["id"]);
        // With the option "S", the tag is also tried as a comanda number: 10 resolves to comanda
        // 1, and the chip lookup keeps working.
        Program.AppConfiguration.HabilitaQrCode = "S";
        try
        {
            Assert.Equal((1, 10), ((int)(await fx.Json("api/Comanda/ComandaIdByTag/10"))["id"], (int)(await fx.Json("api/Comanda/ComandaIdByTag/10"))["numero"]));
            Assert.Equal(1, (int)(await fx.Json("api/Comanda/ComandaIdByTag/AB12"))["id"]);
        }
        finally
        {
            // The option is process-wide, so it is put back in finally even when an assert fails.
            Program.AppConfiguration.HabilitaQrCode = "N";
        }

        fx.Inicia(1);
        fx.Executa(Comandas1);
        Assert.Equal("{\"id\":1,\"travada\":\"USU03\"}", (await fx.Json("api/Comanda/ComandaIdPeloNumero/30")).ToJsonString());
        // Number 33 is the cancelled pedido 4, so it resolves to id 0.
        Assert.Equal(0, (int)(await fx.Json("api/Comanda/ComandaIdPeloNumero/33"))["id"]);
    }

    [Fact]
    public async Task ComandasDoGrupo()
    {
        fx.Inicia(2);
        fx.Executa(Comandas2);
        // The group of comanda 1 holds its children 6 and 7 through CMD_ID_REF, each reporting the
        // parent's number 10 as numeroComandaPai.
        var grupo = await fx.Json("api/Comanda/Grupo/1");
        Assert.Equal(new[] { 6, 7 }, Ids(grupo));
        Assert.Equal(10, (int)grupo[0]["numeroComandaPai"]);
        // The second segment excludes that comanda from the group, so asking from 6 returns only
        // 7, together with its two items worth 4 and 12.
        var outras = Assert.Single((await fx.Json("api/Comanda/Grupo/1/6")).AsArray());
        Assert.Equal(7, (int)outras["comanda"]["id"]);
        Assert.Equal(new[] { 4f, 12f }, outras["comandaItens"].AsArray().Select(x => (float)x["valorTotal"]));

        fx.Inicia(1);
        fx.Executa(Comandas1);
        // In system 1 a group of 0 still returns pedido 2 itself, with its weighed item of 0.5 kg
        // at 50, worth 25.
        var pedido = Assert.Single((await fx.Json("api/Comanda/Grupo/2/0")).AsArray());
        Assert.Equal((2, "Queijo kg", 25f), ((int)pedido["comanda"]["id"], pedido["comandaItens"][0]["descricao"].ToString(), (float)pedido["comandaItens"][0]["valorTotal"]));
    }

    [Theory]
    [InlineData(2, 8, "SELECT FLAG_USU FROM COMANDA_CAB WHERE CMD_ID = {0}", "8", "SELECT FLAG_USU FROM COMANDA_CAB WHERE NUMERO = 40")]
    [InlineData(1, 5, "SELECT PRE_MD5 FROM TB_PVENDA_DAVPED WHERE PRE_ID = {0}", "USU08", "SELECT PRE_MD5 FROM TB_PVENDA_DAVPED WHERE PRE_NR_DAV_PEDIDO = 40")]
    public async Task TravaEDestrava(int sistema, int idNova, string trava, string usuario, string travaNova)
    {
        fx.Inicia(sistema);
        fx.Executa(sistema == 2 ? Comandas2 : Comandas1);
        // Id 0 creates a new comanda numbered 40 locked by attendant 8 and returns its id, the
        // next after the seeded ones: 8 in system 2 and 5 in system 1. The lock is stored as "8"
        // in FLAG_USU but as "USU08" in PRE_MD5.
        var nova = (int)await fx.Post("api/Comanda/TravaComanda", new { Id = 0, Numero = 40, Data = "2026-12-10T13:00:00", IdAtendente = 8 });
        Assert.Equal(idNova, nova);
        Assert.Equal(usuario, fx.Escalar(travaNova));

        // Locking an existing comanda returns 1 and overwrites the lock that attendant 7 already
        // held on comanda 2.
        Assert.Equal(1, (int)await fx.Post("api/Comanda/TravaComanda", new { Id = 2, IdAtendente = 8 }));
        Assert.Equal(usuario, fx.Escalar(string.Format(trava, 2)));

        // With true, the lock also creates a request row still marked "N" and returns its id; with
        // false it returns 0 and creates none.
        var req = (long)await fx.Post("api/Comanda/TravaComandaById/1/8/true", null);
        Assert.Equal("N", Requisicao(req).Executada);
        Assert.Equal(usuario, fx.Escalar(string.Format(trava, 1)));
        Assert.Equal(0, (long)await fx.Post("api/Comanda/TravaComandaById/1/8/false", null));

        // Unlocking with a pending request deletes that request and clears the lock column, which
        // ends up NULL or empty depending on the layout.
        await fx.Post("api/Comanda/DestravaComanda/1/" + req, null);
        Assert.Null(Requisicao(req));
        Assert.True(fx.Escalar(string.Format(trava, 1)) is DBNull or "");

        // A request already marked "S" survives the unlock.
        var usada = NovaRequisicao("S");
        await fx.Post("api/Comanda/DestravaComanda/2/" + usada, null);
        Assert.NotNull(Requisicao(usada));
    }

    [Fact]
    public async Task GravaComandaInsereOsItensNovosUmaVezSo()
    {
        fx.Inicia(2);
        fx.Executa(Comandas2);
        var req = (long)await fx.Post("api/Comanda/TravaComandaById/1/7/true", null);
        var corpo = new
        {
            cmd = new { Id = 1, Numero = 10, SubTotal = 30, IdRequisicao = req, IdComandaPai = 6 },
            cmdi = new[] { Item(1, 1, "N"), Item(1, 2, "S", refe: 2), Item(1, 3, "S", refe: 2) }
        };
        // The save marks the request "S" with Retorno true, writes the new items after item 1 with
        // MOVINCR_REF 2, kitchen status "Enviado" and attendant 7, and stores the posted subtotal
        // and IdComandaPai.
        Assert.True((bool)await fx.Post("api/Comanda", corpo));
        Assert.Equal(("S", true), (Requisicao(req).Executada, Requisicao(req).Retorno));
        var itens = (await fx.Json("api/Comanda/1/Item")).AsArray();
        Assert.Equal(new[] { 1, 2, 3 }, itens.Select(x => (int)x["ordem"]));
        Assert.Equal(2, fx.Escalar("SELECT MOVINCR_REF FROM COMANDA_ITENS WHERE CMD_ID = 1 AND MOVINCR = 3"));
        Assert.Equal(("Enviado", "Joao"), (itens[2]["statusCoz"].ToString(), itens[2]["nomeAtendente"].ToString()));
        Assert.Equal((30f, 6), ((float)(await fx.Json("api/Comanda/1"))[0]["subTotal"], (int)(await fx.Json("api/Comanda/1"))[0]["idComandaPai"]));

        // Posting the same body again still returns true, but the request is now executed, so no
        // item is inserted twice.
        Assert.True((bool)await fx.Post("api/Comanda", corpo));
        Assert.Equal(3, (await fx.Json("api/Comanda/1/Item")).AsArray().Count);
    }

    [Fact]
    public async Task GravaComandaSistema4SomaOsItensESistema1GravaNoPedido()
    {
        fx.Inicia(4);
        fx.Executa(Comandas2);
        var req = (long)await fx.Post("api/Comanda/TravaComandaById/7/7/true", null);
        // The new item arrives with ordem 0 and is stored as 3, after the seeded items 1 and 2.
        object corpo = new { cmd = new { Id = 7, SubTotal = 999, IdRequisicao = req }, cmdi = new[] { Item(7, 0, "S", total: 5) } };
        Assert.True((bool)await fx.Post("api/Comanda", corpo));
        Assert.Equal(new[] { 1, 2, 3 }, (await fx.Json("api/Comanda/7/Item")).AsArray().Select(x => (int)x["ordem"]));
        // In system 4 the subtotal is recomputed from the items, 4 + 12 + 5 = 21, and the posted
        // 999 is ignored.
        Assert.Equal(21f, (float)(await fx.Json("api/Comanda/7"))[0]["subTotal"]);

        fx.Inicia(1);
        fx.Executa(Comandas1);
        req = (long)await fx.Post("api/Comanda/TravaComandaById/1/3/true", null);
        corpo = new { cmd = new { Id = 1, SubTotal = 25.5f, IdRequisicao = req }, cmdi = new[] { Item(1, 1, "N"), Item(1, 2, "S", refe: 2) } };
        Assert.True((bool)await fx.Post("api/Comanda", corpo));
        // In system 1 the save writes into the pedido tables: Produto_id_ref goes to PRO_ID_REF,
        // and the posted subtotal 25.5 goes to PRE_VLR_TOTAL unchanged.
        Assert.Equal(2, fx.Escalar("SELECT PRO_ID_REF FROM TB_PVENDA_DAVPED_ITENS WHERE PRE_ID = 1 AND ITE_NR_SEQ_ITEM = 2"));
        Assert.Equal(25.5, fx.Escalar("SELECT PRE_VLR_TOTAL FROM TB_PVENDA_DAVPED WHERE PRE_ID = 1"));
    }

    [Fact]
    public async Task GravaComandaRecusaRequisicaoEmCursoDesconhecidaOuCorpoIncompleto()
    {
        fx.Inicia(2);
        fx.Executa(Comandas2);
        var emCurso = NovaRequisicao("P");
        var corpo = new { cmd = new { Id = 2, IdRequisicao = emCurso }, cmdi = new[] { Item(2, 0, "S") } };
        // A request still marked "P" makes the save answer 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await fx.Client.PostAsJsonAsync("api/Comanda", corpo)).StatusCode);

        var desconhecida = new { cmd = new { Id = 2, IdRequisicao = emCurso + 1000 }, cmdi = new[] { Item(2, 0, "S") } };
        // An id with no request row is answered with false rather than an error status.
        Assert.False((bool)await fx.Post("api/Comanda", desconhecida));
        // A body without cmdi is rejected with 400, and none of the three refused calls wrote an
        // item to comanda 2.
        Assert.Equal(HttpStatusCode.BadRequest, (await fx.Client.PostAsJsonAsync("api/Comanda", new { cmd = new { Id = 2 } })).StatusCode);
        Assert.Equal(0L, fx.Escalar("SELECT COUNT(*) FROM COMANDA_ITENS WHERE CMD_ID = 2"));
    }

    [Fact]
    public async Task GravaComandaDesfazTudoQuandoUmItemFalha()
    {
        fx.Inicia(2);
        fx.Executa(Comandas2);
        var req = (long)await fx.Post("api/Comanda/TravaComandaById/7/7/true", null);
        // os novos viriam depois do item 0: o primeiro entra como 1 e o segundo colide com o item 2 que já existe
        var corpo = new { cmd = new { Id = 7, SubTotal = 1, IdRequisicao = req }, cmdi = new[] { Item(7, 0, "N"), Item(7, 1, "S"), Item(7, 2, "S") } };
        // Freeing slot 1 after the lock lets the first new item insert cleanly, so only the second
        // one fails.
        fx.Executa("DELETE FROM COMANDA_ITENS WHERE CMD_ID = 7 AND MOVINCR = 1");
        Assert.False((bool)await fx.Post("api/Comanda", corpo));
        // The failed save leaves the request pending with Retorno false, and the item inserted
        // before the failure is rolled back, so only item 2 remains.
        Assert.Equal(("N", false), (Requisicao(req).Executada, Requisicao(req).Retorno));
        Assert.Equal(new[] { 2 }, (await fx.Json("api/Comanda/7/Item")).AsArray().Select(x => (int)x["ordem"]));
    }
}
