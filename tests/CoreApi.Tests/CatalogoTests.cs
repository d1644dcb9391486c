/*
 * Checks catalogue and settings routes against both ERP table families. Inicia(2) selects GRUPOS,
 * SUBGRUPO, PRODUTOS and their related tables, and Inicia(1) selects the TB_ tables. Each test
 * seeds its own rows right after Inicia has emptied every table, then reads the JSON the API
 * returns. Catalogo2 sets up one sellable product, 100 in store 1 with price 7.50 and stock 12,
 * plus one product per exclusion rule. Every listing route must therefore return product 100
 * alone.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace CoreApi.Tests;

[Collection("api")]
public class CatalogoTests(ApiFixture fx)
{
    // Um produto à venda (100) e os que não podem aparecer: inativo, de grupo fora do app, sem preço e fora do app
    const string Catalogo2 = @"INSERT INTO GRUPOS VALUES (1, 'Bebidas', 'S', NULL); INSERT INTO GRUPOS VALUES (2, 'Oculto', 'N', NULL);
        INSERT INTO SUBGRUPO VALUES (1, 5, 'Refrigerantes'); INSERT INTO SUBGRUPO VALUES (2, 6, 'Oculto');
        INSERT INTO EMPRESAS_LOC_EST_GRU VALUES (1, 10, 1); INSERT INTO EMPRESAS_LOC_EST_GRU VALUES (1, 11, 2);
        INSERT INTO PRODUTOS VALUES (100, 'Coca Cola', 1, 5, NULL, 'A', NULL); INSERT INTO PRODUTOS VALUES (101, 'Coca Inativa', 1, 5, NULL, 'I', NULL);
        INSERT INTO PRODUTOS VALUES (102, 'Coca Oculta', 2, 6, NULL, 'A', NULL); INSERT INTO PRODUTOS VALUES (103, 'Coca Sem Preco', 1, 5, NULL, 'A', NULL);
        INSERT INTO PRODUTOS VALUES (104, 'Coca Fora do App', 1, 5, NULL, 'A', 'N');
        INSERT INTO PRODUTOS_LOJAS VALUES (1, 100, 7.50, 12); INSERT INTO PRODUTOS_LOJAS VALUES (2, 103, 5, 1);
        INSERT INTO PRODUTOS_LOJAS VALUES (1, 101, 7.50, 1); INSERT INTO PRODUTOS_LOJAS VALUES (1, 102, 7.50, 1); INSERT INTO PRODUTOS_LOJAS VALUES (1, 104, 7.50, 1);
        INSERT INTO COD_BARR VALUES (100, '789100000001'); INSERT INTO CMD_PROD_NVENDA VALUES (101)";

    /// <summary>
    /// Ids are read as strings, so numeric and text ids compare alike.
    /// </summary>
    static IEnumerable<string> Ids(JsonNode lista) => lista.AsArray().Select(x => x["id"].ToString());

    [Fact]
    public async Task ConfigComEmpresaEFlagsPadrao()
    {
        fx.Inicia(2);
        fx.Executa("INSERT INTO EMPRESAS VALUES (1, 'Restaurante'); INSERT INTO CONF_VDA VALUES (40, NULL, 'S'); INSERT INTO EMPRESAS_LOC_ESTOQUE VALUES (1, 10, 'Cozinha')");
        var config = await fx.Json("api/Config");
        Assert.Equal(("Restaurante", 40, 2), (config["nomeEmpresa"].ToString(), (int)config["qtdComandas"], (int)config["sistema"]));
        // habilitaCardapioDigital comes back 'N' while the CONF_VDA value next to 40 is NULL, so a
        // missing flag is reported as 'N'.
        Assert.Equal(("N", "S"), (config["habilitaCardapioDigital"].ToString(), config["msgCardapioDigital"].ToString()));
        Assert.Equal("Cozinha", (await fx.Json("api/Config/LocalEstoque"))[0]["nome"].ToString());

        // Family 1 has no CONF_VDA. With only a TB_UNIDADE row, the name comes from that row,
        // while 100 comandas and flag 'N' are defaults.
        fx.Inicia(1);
        fx.Executa("INSERT INTO TB_UNIDADE VALUES (1, 'Unidade')");
        config = await fx.Json("api/Config");
        Assert.Equal(("Unidade", 100, "N"), (config["nomeEmpresa"].ToString(), (int)config["qtdComandas"], config["habilitaCardapioDigital"].ToString()));
    }

    [Fact]
    public async Task ConsultaPeloCodigoDeBarras()
    {
        fx.Inicia(2);
        fx.Executa(Catalogo2);
        // The stored code has twelve digits and the query sends thirteen: the twelve plus their
        // EAN-13 check digit 4. The same code ending in 5 returns an empty codigo instead of null.
        var achado = await fx.Post("api/Consulta", new { key = "CONSULTA_KEY_PLACEHOLDER", empresa = 1, barcode = "7891000000014" });
        Assert.Equal(("100", "Coca Cola", 7.5m, 12m), (achado["codigo"].ToString(), achado["descricao"].ToString(), (decimal)achado["preco"], (decimal)achado["estoque"]));
        var vazio = await fx.Post("api/Consulta", new { key = "CONSULTA_KEY_PLACEHOLDER", empresa = 1, barcode = "7891000000015" });
        Assert.Equal("", vazio["codigo"].ToString());
        // A wrong key gives an empty body, not an object with an empty codigo.
        Assert.Null(await fx.Post("api/Consulta", new { key = "errada", empresa = 1, barcode = "7891000000014" }));
    }

    [Fact]
    public async Task FormasDePagamentoSoAsDaConfiguracao()
    {
        fx.Inicia(2);
        fx.Executa("INSERT INTO PDVFIN VALUES (1, 'Dinheiro'); INSERT INTO PDVFIN VALUES (3, 'Cheque'); INSERT INTO PDVFII VALUES (1, 1, 4, 'Troco', 1); INSERT INTO PDVFII VALUES (1, 3, 5, 'Cheque', 3)");
        // Form 3 and its item exist in both tables but are not returned; only form 1 and its item
        // 4 are offered.
        Assert.Equal(new[] { "1" }, Ids(await fx.Json("api/FormaPagamentos")));
        var item = Assert.Single((await fx.Json("api/FormaPagamentos/Itens")).AsArray());
        Assert.Equal((4, "Troco", 1), ((int)item["id"], item["nome"].ToString(), (int)item["idFormaPagamento"]));

        fx.Inicia(1);
        fx.Executa("INSERT INTO TB_FINALIZADORAS VALUES (1, 'Dinheiro'); INSERT INTO TB_FINALIZADORAS VALUES (2, 'Cartao'); INSERT INTO TB_FINALIZADORAS VALUES (9, 'Outra')");
        // Of finalizadoras 1, 2 and 9, only 1 and 2 are listed.
        Assert.Equal(new[] { "1", "2" }, Ids(await fx.Json("api/FormaPagamentos")));
        var itens = (await fx.Json("api/FormaPagamentos/Itens")).AsArray();
        // Skip(1) passes over the first item. The item of form 2 has id 1, so item ids count
        // within each form.
        Assert.Equal(new[] { (1, "Cartao", 2) }, itens.Skip(1).Select(x => ((int)x["id"], x["nome"].ToString(), (int)x["idFormaPagamento"])));
    }

    [Fact]
    public async Task ProdutosSoAtivosDoAppComPreco()
    {
        fx.Inicia(2);
        fx.Executa(Catalogo2);
        // Each route must return only product 100. Product 101 is inactive, 102 is in group 2 with
        // CMD_APP 'N', 103 has a price only in store 2, and 104 has 'N' in its last column.
        foreach (var url in new[] { "api/Produtos", "api/Produtos/GetByLocalEstoque/10", "api/Produtos/GetById/100", "api/Produtos/GetByCategoriaId/1", "api/Produtos/GetByDescricao/Coca" })
        {
            var produto = Assert.Single((await fx.Json(url)).AsArray());
            Assert.Equal(("100", 7.5, 1, 5), (produto["id"].ToString(), (double)produto["preco"], (int)produto["idCategoria"], (int)produto["idSubcategoria"]));
        }
        // The barcode is COD_BARR's twelve digits followed by the check digit, as in the Consulta
        // test.
        Assert.Equal("7891000000014", (await fx.Json("api/Produtos"))[0]["barcode"].ToString());
        // Location 11 is linked only to group 2, which is hidden from the app.
        Assert.Empty((await fx.Json("api/Produtos/GetByLocalEstoque/11")).AsArray());
        // Stop-sale codes come from CMD_PROD_NVENDA as a bare array of numbers.
        Assert.Equal("[101]", (await fx.Json("api/Produtos/GetStopVenda")).ToJsonString());

        fx.Inicia(1);
        fx.Executa(@"INSERT INTO TB_PRODUTOS_GRUPO VALUES (4, 'Lanches', 'S'); INSERT INTO TB_PRODUTOS_GRUPO VALUES (5, 'Oculto', 'N');
            INSERT INTO TB_PRODUTOS VALUES (500, 'X-Burguer', 4, 20, 18, '1'); INSERT INTO TB_PRODUTOS VALUES (501, 'X-Salada', 4, 8, 0, '2');
            INSERT INTO TB_PRODUTOS VALUES (502, 'X-Oculto', 5, 8, 0, '3')");
        var lista = (await fx.Json("api/Produtos")).AsArray();
        // Price is the fifth TB_PRODUTOS value when it is non-zero (18 rather than 20 for 500),
        // and the fourth otherwise (8 for 501). The last value becomes barcode. Product 502 is
        // dropped along with its hidden group 5.
        Assert.Equal(new[] { ("500", 18.0, 4, "1"), ("501", 8.0, 4, "2") }, lista.Select(x => (x["id"].ToString(), (double)x["preco"], (int)x["idCategoria"], x["barcode"].ToString())));
        // Description search matches part of the name, so Burg finds product 500 only.
        Assert.Equal(new[] { "500" }, Ids(await fx.Json("api/Produtos/GetByDescricao/Burg")));
        Assert.Equal(new[] { "501" }, Ids(await fx.Json("api/Produtos/GetById/501")));
    }

    [Fact]
    public async Task CategoriasESubcategoriasDoApp()
    {
        fx.Inicia(2);
        fx.Executa(Catalogo2);
        Assert.Equal(new[] { "1" }, Ids(await fx.Json("api/Categorias")));
        Assert.Equal("Bebidas", (await fx.Json("api/Categorias/GetById/1"))[0]["nome"].ToString());
        Assert.Empty((await fx.Json("api/Categorias/GetByLocalEstoque/11")).AsArray());
        // SUBGRUPO rows are (group, subgroup, name), so subcategory 5 belongs to category 1.
        // Subgroup 6 is dropped along with hidden group 2.
        var sub = Assert.Single((await fx.Json("api/SubCategorias")).AsArray());
        Assert.Equal((5, "Refrigerantes", 1), ((int)sub["id"], sub["nome"].ToString(), (int)sub["idCategoria"]));
        Assert.Equal(new[] { "5" }, Ids(await fx.Json("api/SubCategorias/GetByLocalEstoque/10")));
        Assert.Empty((await fx.Json("api/SubCategorias/GetByLocalEstoque/11")).AsArray());

        fx.Inicia(1);
        fx.Executa("INSERT INTO TB_PRODUTOS_GRUPO VALUES (4, 'Lanches', 'S'); INSERT INTO TB_PRODUTOS_GRUPO VALUES (5, 'Oculto', 'N')");
        Assert.Equal(new[] { "4" }, Ids(await fx.Json("api/Categorias")));
        // GetById of a hidden group returns an empty array rather than the group.
        Assert.Empty((await fx.Json("api/Categorias/GetById/5")).AsArray());
    }

    [Fact]
    public async Task AtendentesAtivos()
    {
        fx.Inicia(2);
        fx.Executa("INSERT INTO VENDEDORES VALUES (7, 'Joao', '123', 'S', 'S'); INSERT INTO VENDEDORES VALUES (8, 'Ana', '1', 'N', 'N')");
        // Only attendant 7 is returned; attendant 8 has 'N' in both flags. Password and
        // permitirRecebimento are sent as stored.
        var atendente = Assert.Single((await fx.Json("api/Atendentes")).AsArray());
        Assert.Equal((7, "123", "S"), ((int)atendente["id"], atendente["senha"].ToString(), atendente["permitirRecebimento"].ToString()));

        fx.Inicia(1);
        fx.Executa("INSERT INTO TB_OPERADORES VALUES (3, 'Maria')");
        // In family 1 the attendants come from TB_OPERADORES.
        Assert.Equal("Maria", (await fx.Json("api/Atendentes"))[0]["nome"].ToString());
    }
}
