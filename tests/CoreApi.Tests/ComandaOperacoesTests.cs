/*
 * Drives comanda writes and delivery handling through the API, then checks the tables directly
 * with Escalar. Most tests use family 2 seeded with Entregas; transfers and SMS use the family 1
 * TB_PVENDA_DAVPED tables. Item returns the status and delivery note of one item of comanda 1, and
 * Put fails the test on any non-success status. Each test starts with Inicia because the
 * collection shares one database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace CoreApi.Tests;

[Collection("api")]
public class ComandaOperacoesTests(ApiFixture fx)
{
    // Mesa 3: comanda 1 (item 1 Pronto com observação, 2 Nao Entregue, 3 em Preparo) e comanda 2 (sem itens à espera); comanda 4 sem mesa (item Pronto)
    const string Entregas = @"INSERT INTO PRODUTOS VALUES (100, 'Coca Cola', 1, 5, NULL, 'A', NULL);
        INSERT INTO COMANDA_CAB (CMD_ID, NUMERO, DATA, FLAG_C, FLAG_P, NRO_CHIP, MESA) VALUES (1, 10, '2026-12-10', 'N', 'N', 'AB12', 3);
        INSERT INTO COMANDA_CAB (CMD_ID, NUMERO, DATA, FLAG_C, FLAG_P, MESA) VALUES (2, 11, '2026-12-10', 'N', 'N', 3);
        INSERT INTO COMANDA_CAB (CMD_ID, NUMERO, DATA, FLAG_C, FLAG_P, MESA) VALUES (3, 12, '2026-12-10', 'N', 'N', 5);
        INSERT INTO COMANDA_CAB (CMD_ID, NUMERO, DATA, FLAG_C, FLAG_P) VALUES (4, 13, '2026-12-10', 'N', 'N');
        INSERT INTO COMANDA_ITENS (CMD_ID, MOVINCR, CODIPRO, QUANT, PRECO_UN, VALOR_TOTAL, STATUS_COZ, OBS_ENTREGA, FLAG_I, CMD_IMP_GRUPO) VALUES (1, 1, 100, 1, 1, 1, 'Pronto', 'mesa errada', 'G', 9);
        INSERT INTO COMANDA_ITENS (CMD_ID, MOVINCR, CODIPRO, QUANT, PRECO_UN, VALOR_TOTAL, STATUS_COZ, FLAG_I, CMD_IMP_GRUPO) VALUES (1, 2, 100, 1, 1, 1, 'Nao Entregue', 'G', 8);
        INSERT INTO COMANDA_ITENS (CMD_ID, MOVINCR, CODIPRO, QUANT, PRECO_UN, VALOR_TOTAL, STATUS_COZ) VALUES (1, 3, 100, 1, 1, 1, 'Preparo');
        INSERT INTO COMANDA_ITENS (CMD_ID, MOVINCR, CODIPRO, QUANT, PRECO_UN, VALOR_TOTAL, STATUS_COZ) VALUES (2, 1, 100, 1, 1, 1, 'Entregue');
        INSERT INTO COMANDA_ITENS (CMD_ID, MOVINCR, CODIPRO, QUANT, PRECO_UN, VALOR_TOTAL, STATUS_COZ) VALUES (3, 1, 100, 1, 1, 1, 'Preparo');
        INSERT INTO COMANDA_ITENS (CMD_ID, MOVINCR, CODIPRO, QUANT, PRECO_UN, VALOR_TOTAL, STATUS_COZ) VALUES (4, 1, 100, 1, 1, 1, 'Pronto')";

    /// <summary>
    /// Ids are read as int here, so the expected arrays hold numbers.
    /// </summary>
    static IEnumerable<int> Ids(JsonNode lista) => lista.AsArray().Select(x => (int)x["id"]);

    (string, string) Item(int movincr) => (fx.Escalar("SELECT STATUS_COZ FROM COMANDA_ITENS WHERE CMD_ID = 1 AND MOVINCR = " + movincr) as string,
        fx.Escalar("SELECT OBS_ENTREGA FROM COMANDA_ITENS WHERE CMD_ID = 1 AND MOVINCR = " + movincr) as string);

    async Task Put(string url, object corpo) => (await fx.Client.PutAsJsonAsync(url, corpo)).EnsureSuccessStatusCode();

    [Fact]
    public async Task GravaTodosOsItensSemTransacaoDoChamador()
    {
        fx.Inicia(2);
        fx.Executa(Entregas);
        // The same new item is sent twice with FlagNovo 'S'. The first entry, with FlagNovo 'N',
        // stands for the existing item 1.
        var novo = new { IdComanda = 4, Ordem = 2, Produto_id = 100, Quantidade = 2, ValorUnitario = 3, ValorTotal = 6, Cancelado = "N", Impresso = "N", FlagNovo = "S" };
        await fx.Post("api/Comanda/4/Item/GravaTodos", new object[] { new { IdComanda = 4, Ordem = 1, FlagNovo = "N" }, novo, novo });
        var itens = (await fx.Json("api/Comanda/4/Item")).AsArray();
        // The existing item keeps Pronto. Both copies are stored as Enviado with ordem 2 and 3, so
        // the repeated Ordem 2 does not overwrite the first copy.
        Assert.Equal(new[] { (1, "Pronto"), (2, "Enviado"), (3, "Enviado") }, itens.Select(x => ((int)x["ordem"], x["statusCoz"].ToString())));
    }

    [Fact]
    public async Task GravaPagamentosNumeraAdiante()
    {
        fx.Inicia(2);
        fx.Executa("INSERT INTO COMANDA_FIN VALUES (9, 1, 1, 5, 1, NULL)");
        await fx.Post("api/Comanda/4/GravaPagamentos", new[] { new { IdComanda = 4, IdFormaPagamento = 1, IdItemFormaPagamento = 2, Valor = 10.5, Documento = "nsu1" }, new { IdComanda = 4, IdFormaPagamento = 3, IdItemFormaPagamento = 1, Valor = 2.0, Documento = "" } });
        // Comanda 4 had no payments, yet its rows are numbered 2 and 3, continuing after the
        // single seeded row instead of starting at 1. Values show two decimals, and the empty
        // Documento reads as empty.
        Assert.Equal("2:1:10.50:2:nsu1 3:3:2.00:1:", fx.Escalar("SELECT LIST(MOVINCR || ':' || FINCODIG || ':' || FIN_VALOR || ':' || FIIITEM || ':' || COALESCE(FIN_DOCUMENTO, ''), ' ') FROM (SELECT * FROM COMANDA_FIN WHERE CMD_ID = 4 ORDER BY MOVINCR)"));

        fx.Inicia(1);
        fx.Executa("INSERT INTO TB_PVENDA_DAVPED_FIN VALUES (9, 1, 1, 5, 1)");
        await fx.Post("api/Comanda/4/GravaPagamentos", new[] { new { IdComanda = 4, IdFormaPagamento = 2, IdItemFormaPagamento = 7, Valor = 10.5 } });
        // Family 1 numbers onward the same way, giving NR_SEQ_ITEM 2. ITF_ID is 1 although the
        // request sent item 7.
        Assert.Equal("2:2:10.5:1", fx.Escalar("SELECT NR_SEQ_ITEM || ':' || FIN_ID || ':' || CAST(FIN_VALOR AS NUMERIC(9,1)) || ':' || ITF_ID FROM TB_PVENDA_DAVPED_FIN WHERE PRE_ID = 4"));
    }

    [Fact]
    public async Task InsereOffLineComIdDadoOuOProximo()
    {
        fx.Inicia(2);
        fx.Executa(Entregas);
        var comanda = new { Id = 0, Numero = 50, Data = "2026-12-10T14:00:00", IdAtendente = 7, SubTotal = 5, Desconto = 0, Total = 5, Cancelado = "N", Status = "N", Travada = "7" };
        await fx.Post("api/Comanda/InsereOffLine", comanda);
        // The with expression copies the anonymous object, changing only Id and Numero.
        await fx.Post("api/Comanda/InsereOffLine", comanda with { Id = 20, Numero = 51 });
        // Id 0 makes the API assign the next id, 5, after the seeded 1 to 4; Id 20 is kept as
        // given.
        Assert.Equal("5:50:7:5.00 20:51:7:5.00", fx.Escalar("SELECT LIST(CMD_ID || ':' || NUMERO || ':' || FLAG_USU || ':' || VALOR_TOTAL, ' ') FROM (SELECT * FROM COMANDA_CAB WHERE NUMERO >= 50 ORDER BY CMD_ID)"));
    }

    [Fact]
    public async Task ExcluiItensEComandaSoVazia()
    {
        fx.Inicia(2);
        fx.Executa(Entregas);
        (await fx.Client.DeleteAsync("api/Comanda/1")).EnsureSuccessStatusCode();
        (await fx.Client.DeleteAsync("api/Comanda/1/Item")).EnsureSuccessStatusCode();
        // The first delete of comanda 1 succeeded yet left its header, because the comanda still
        // had items. The item delete removed only comanda 1's items.
        Assert.Equal(0L, fx.Escalar("SELECT COUNT(*) FROM COMANDA_ITENS WHERE CMD_ID = 1"));
        Assert.Equal(1L, fx.Escalar("SELECT COUNT(*) FROM COMANDA_CAB WHERE CMD_ID = 1"));
        Assert.Equal(1L, fx.Escalar("SELECT COUNT(*) FROM COMANDA_ITENS WHERE CMD_ID = 2"));
        (await fx.Client.DeleteAsync("api/Comanda/1")).EnsureSuccessStatusCode();
        // Once the comanda has no items, the same delete removes the header.
        Assert.Equal(0L, fx.Escalar("SELECT COUNT(*) FROM COMANDA_CAB WHERE CMD_ID = 1"));

        // Banco fora do ar: a exclusão responde com erro, não com sucesso
        Program.AppConfiguration.ConnectionString = fx.ConnectionString.Replace(".fdb", "-ausente.fdb");
        try
        {
            Assert.Equal(HttpStatusCode.InternalServerError, (await fx.Client.DeleteAsync("api/Comanda/2")).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await fx.Client.DeleteAsync("api/Comanda/2/Item")).StatusCode);
        }
        finally
        {
            // Restored in finally because the connection string lives in configuration shared by
            // every test in the collection.
            Program.AppConfiguration.ConnectionString = fx.ConnectionString;
        }
    }

    [Fact]
    public async Task MesaDaComanda()
    {
        fx.Inicia(2);
        fx.Executa(Entregas);
        await Put("api/Comanda/4/Mesa", new { Mesa = 7 });
        Assert.Equal(7, (int)(await fx.Json("api/Comanda/4"))[0]["mesa"]);
        await Put("api/Comanda/4/Mesa", new { Mesa = (int?)null });
        // Sending a null mesa clears the table, and it reads back as JSON null.
        Assert.Null((await fx.Json("api/Comanda/4"))[0]["mesa"]);
    }

    [Fact]
    public async Task ComandasAguardandoEntrega()
    {
        fx.Inicia(2);
        fx.Executa(Entregas);
        // Only comanda 1 is awaiting delivery at table 3, since comanda 2 there has only a
        // delivered item. Table 5 holds only an item in Preparo, so Pronto and Nao Entregue items
        // count as awaiting and Preparo does not.
        Assert.Equal(new[] { 1 }, Ids(await fx.Json("api/Comanda/EntregaPorMesa/3")));
        Assert.Empty((await fx.Json("api/Comanda/EntregaPorMesa/5")).AsArray());
        // AB12 is comanda 1's NRO_CHIP, so lookup by tag finds it.
        Assert.Equal(new[] { 1 }, Ids(await fx.Json("api/Comanda/EntregaPorTag/AB12")));
        Assert.Empty((await fx.Json("api/Comanda/EntregaPorTag/XX")).AsArray());
        // Given comanda 2, the route returns comanda 1, the comanda at the same table with items
        // waiting. Comanda 4 has no table and returns itself while its item is Pronto.
        Assert.Equal(new[] { 1 }, Ids(await fx.Json("api/Comanda/EntregaPorComandaId/2")));
        Assert.Equal(new[] { 4 }, Ids(await fx.Json("api/Comanda/EntregaPorComandaId/4")));
        fx.Executa("UPDATE COMANDA_ITENS SET STATUS_COZ = 'Entregue' WHERE CMD_ID = 4");
        Assert.Empty((await fx.Json("api/Comanda/EntregaPorComandaId/4")).AsArray());

        fx.Inicia(1);
        // After Inicia(1), these routes answer with empty arrays rather than an error.
        Assert.Empty((await fx.Json("api/Comanda/EntregaPorMesa/3")).AsArray());
        Assert.Empty((await fx.Json("api/Comanda/EntregaPorComandaId/1")).AsArray());
    }

    [Fact]
    public async Task StatusDeEntregaDoItem()
    {
        fx.Inicia(2);
        fx.Executa(Entregas);
        await Put("api/Comanda/1/ItemEntrega/1", new { Status = "Balcao", ObsEntrega = "x" });
        // Balcao stores Entregue and keeps the earlier note in parentheses, ignoring the
        // ObsEntrega sent. With no earlier note, the new text stands alone.
        Assert.Equal(("Entregue", "Retirado no balcão (antes: mesa errada)"), Item(1));
        await Put("api/Comanda/1/ItemEntrega/2", new { Status = "Balcao" });
        Assert.Equal(("Entregue", "Retirado no balcão"), Item(2));
        await Put("api/Comanda/1/ItemEntrega/3", new { Status = "Nao Entregue", ObsEntrega = "saiu" });
        // Nao Entregue stores the note sent. The following Entregue clears the note to NULL even
        // though x was sent.
        Assert.Equal(("Nao Entregue", "saiu"), Item(3));
        await Put("api/Comanda/1/ItemEntrega/3", new { Status = "Entregue", ObsEntrega = "x" });
        Assert.Equal(("Entregue", (string)null), Item(3));
    }

    [Fact]
    public async Task EntregaTodosSoOsProntosOuNaoEntregues()
    {
        fx.Inicia(2);
        fx.Executa(Entregas);
        await fx.Post("api/Comanda/1/EntregaTodos", new { Acao = "NaoEntregue", ObsEntrega = "cliente saiu" });
        // Only items 1 and 2, in Pronto and Nao Entregue, are changed. Item 3 in Preparo keeps its
        // status and gets no note.
        Assert.Equal(new[] { ("Nao Entregue", "cliente saiu"), ("Nao Entregue", "cliente saiu"), ("Preparo", null) }, new[] { Item(1), Item(2), Item(3) });
        await fx.Post("api/Comanda/1/EntregaTodos", new { Acao = "Entregar", ObsEntrega = "x" });
        // Entregar sets the same two items to Entregue and clears their notes, ignoring the
        // ObsEntrega sent.
        Assert.Equal(new (string, string)[] { ("Entregue", null), ("Entregue", null), ("Preparo", null) }, new[] { Item(1), Item(2), Item(3) });
    }

    [Fact]
    public async Task ImpressaoDoExtratoEDoGrupo()
    {
        fx.Inicia(2);
        fx.Executa(Entregas + "; UPDATE COMANDA_CAB SET IMPRESSO = 'S' WHERE CMD_ID = 2");
        await fx.Post("api/Comanda/ExtratoComanda/1", null);
        await fx.Post("api/Comanda/ExtratoComanda/2", null);
        // The extract marks comanda 1 with 'E' but leaves comanda 2, already 'S', as it was.
        Assert.Equal("E S", fx.Escalar("SELECT LIST(IMPRESSO, ' ') FROM (SELECT IMPRESSO FROM COMANDA_CAB WHERE CMD_ID IN (1, 2) ORDER BY CMD_ID)"));
        await fx.Post("api/Comanda/ImpressaoGrupoComanda/9", null);
        // The group print resets FLAG_I from 'G' to 'N' only for items with CMD_IMP_GRUPO 9. Item
        // 2, in group 8, keeps 'G'.
        Assert.Equal("N G", fx.Escalar("SELECT LIST(FLAG_I, ' ') FROM (SELECT FLAG_I FROM COMANDA_ITENS WHERE CMD_ID = 1 AND MOVINCR < 3 ORDER BY MOVINCR)"));
    }

    [Fact]
    public async Task TransfereComandaRenumerandoOuMovendoOsItens()
    {
        fx.Inicia(1);
        fx.Executa(@"INSERT INTO TB_PVENDA_DAVPED (PRE_ID, PRE_NR_DAV_PEDIDO, PRE_DATA_EMISSAO, PRE_SUB_TOTAL, PRE_DESCONTO, PRE_VLR_TOTAL, PRE_FLAG_C, PRE_FLAG_P, PRE_TPO_DAV_PEDIDO) VALUES (1, 30, '2026-12-10', 18, 0, 18, 'N', 'N', 'C');
            INSERT INTO TB_PVENDA_DAVPED (PRE_ID, PRE_NR_DAV_PEDIDO, PRE_DATA_EMISSAO, PRE_SUB_TOTAL, PRE_DESCONTO, PRE_VLR_TOTAL, PRE_FLAG_C, PRE_FLAG_P, PRE_TPO_DAV_PEDIDO) VALUES (2, 31, '2026-12-10', 16, 1, 15, 'N', 'N', 'C');
            INSERT INTO TB_PVENDA_DAVPED_ITENS (PRE_ID, ITE_NR_SEQ_ITEM, PRO_ID, ITE_QTD_ITEM, ITE_VLR_UNIT, ITE_VLR_TOTAL_ITEM) VALUES (1, 1, 500, 1, 18, 18);
            INSERT INTO TB_PVENDA_DAVPED_ITENS (PRE_ID, ITE_NR_SEQ_ITEM, PRO_ID, ITE_QTD_ITEM, ITE_VLR_UNIT, ITE_VLR_TOTAL_ITEM, PRO_ID_REF) VALUES (2, 1, 501, 1, 8, 8, 1);
            INSERT INTO TB_PVENDA_DAVPED_ITENS (PRE_ID, ITE_NR_SEQ_ITEM, PRO_ID, ITE_QTD_ITEM, ITE_VLR_UNIT, ITE_VLR_TOTAL_ITEM, PRO_ID_REF) VALUES (2, 2, 502, 1, 8, 8, 1)");
        // With idComandaNew 0 the transfer renumbers comanda 2 in place to 35 instead of moving
        // items.
        Assert.True((bool)await fx.Post("api/Comanda/TransferirComanda", new { idComandaOld = 2, idComandaNew = 0, numeroNew = 35 }));
        Assert.Equal(35, fx.Escalar("SELECT PRE_NR_DAV_PEDIDO FROM TB_PVENDA_DAVPED WHERE PRE_ID = 2"));

        Assert.True((bool)await fx.Post("api/Comanda/TransferirComanda", new { idComandaOld = 2, idComandaNew = 1, numeroNew = 30 }));
        // Moving comanda 2 into 1 appends its items after item 1 as 2 and 3. It also rewrites
        // PRO_ID_REF from 1 to 2, so the references follow the renumbered item.
        Assert.Equal("1:500:- 2:501:2 3:502:2", fx.Escalar("SELECT LIST(ITE_NR_SEQ_ITEM || ':' || PRO_ID || ':' || COALESCE(PRO_ID_REF, '-'), ' ') FROM (SELECT * FROM TB_PVENDA_DAVPED_ITENS WHERE PRE_ID = 1 ORDER BY ITE_NR_SEQ_ITEM)"));
        // Totals are summed: subtotal 18 + 16 = 34, discount 0 + 1 = 1 and total 18 + 15 = 33.
        // Comanda 2 and its items are then deleted.
        Assert.Equal("34.00:1.00:33.00", fx.Escalar("SELECT CAST(PRE_SUB_TOTAL AS NUMERIC(9,2)) || ':' || CAST(PRE_DESCONTO AS NUMERIC(9,2)) || ':' || CAST(PRE_VLR_TOTAL AS NUMERIC(9,2)) FROM TB_PVENDA_DAVPED WHERE PRE_ID = 1"));
        Assert.Equal(0L, fx.Escalar("SELECT COUNT(*) FROM TB_PVENDA_DAVPED_ITENS WHERE PRE_ID = 2"));
        Assert.Equal(0L, fx.Escalar("SELECT COUNT(*) FROM TB_PVENDA_DAVPED WHERE PRE_ID = 2"));

        fx.Executa("INSERT INTO TB_PVENDA_DAVPED (PRE_ID, PRE_NR_DAV_PEDIDO, PRE_DATA_EMISSAO, PRE_SUB_TOTAL, PRE_DESCONTO, PRE_VLR_TOTAL, PRE_FLAG_C, PRE_FLAG_P, PRE_TPO_DAV_PEDIDO) VALUES (3, 36, '2026-12-10', 0, 0, 0, 'N', 'N', 'C')");
        Assert.True((bool)await fx.Post("api/Comanda/TransferirComanda", new { idComandaOld = 1, idComandaNew = 3, numeroNew = 36 }));
        // Moved into an empty comanda, the items keep numbers 1 to 3 and their references, since
        // nothing comes before them.
        Assert.Equal("1:500:- 2:501:2 3:502:2", fx.Escalar("SELECT LIST(ITE_NR_SEQ_ITEM || ':' || PRO_ID || ':' || COALESCE(PRO_ID_REF, '-'), ' ') FROM (SELECT * FROM TB_PVENDA_DAVPED_ITENS WHERE PRE_ID = 3 ORDER BY ITE_NR_SEQ_ITEM)"));
    }

    [Fact]
    public async Task SmsDoPedido()
    {
        fx.Inicia(1);
        fx.Executa(@"INSERT INTO TB_PVENDA_DAVPED (PRE_ID, PRE_NR_DAV_PEDIDO, PRE_DATA_EMISSAO, PRE_FLAG_C, PRE_FLAG_P, PRE_TPO_DAV_PEDIDO, PRE_CHAVE_CFE) VALUES (1, 30, '2026-12-10', 'N', 'N', 'C', '3526121234');
            INSERT INTO TB_PVENDA_DAVPED (PRE_ID, PRE_NR_DAV_PEDIDO, PRE_DATA_EMISSAO, PRE_FLAG_C, PRE_FLAG_P, PRE_TPO_DAV_PEDIDO) VALUES (2, 31, '2026-12-10', 'N', 'N', 'C')");
        await Put("api/Comanda/GravaSMSNFP/1", new { enviaSMS = true, fone = "11999990000", nfp = true, cpfcnpj = "12345678900" });
        await Put("api/Comanda/GravaSMSNFP/2", new { enviaSMS = false, fone = "11", nfp = false, cpfcnpj = "999" });
        // Phone and SMS flag are stored in both cases, but the CPF/CNPJ only when nfp is true, so
        // comanda 2 ends with an empty document.
        Assert.Equal("11999990000 S 12345678900|11 N ", fx.Escalar("SELECT LIST(PRE_SMS_TELEFONE || ' ' || PRE_SMS_ENVIA || ' ' || PRE_CPF_CNPJ, '|') FROM (SELECT * FROM TB_PVENDA_DAVPED ORDER BY PRE_ID)"));
        var pendente = Assert.Single((await fx.Json("api/Comanda/CarregaListaSMSNaoEnviados")).AsArray());
        // Only comanda 1 is pending, since comanda 2 has its SMS flag off. chave is comanda 1's
        // PRE_CHAVE_CFE and enviar reflects its 'S' flag.
        Assert.Equal((1, "3526121234", "11999990000", false, true), ((int)pendente["id"], pendente["chave"].ToString(), pendente["fone"].ToString(), (bool)pendente["enviado"], (bool)pendente["enviar"]));
        Assert.Empty((await fx.Json("api/Comanda/CarregaListaSMSEnviados")).AsArray());

        await Put("api/Comanda/GravaSMSEnviado/1", new { enviado = "S" });
        Assert.Empty((await fx.Json("api/Comanda/CarregaListaSMSNaoEnviados")).AsArray());
        var enviado = Assert.Single((await fx.Json("api/Comanda/CarregaListaSMSEnviados")).AsArray());
        // After GravaSMSEnviado the comanda moves from the pending list to the sent list, with
        // enviado true and enviar false.
        Assert.Equal((true, false), ((bool)enviado["enviado"], (bool)enviado["enviar"]));
    }
}
