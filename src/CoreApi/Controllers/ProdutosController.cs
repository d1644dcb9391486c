/*
 * Answers product queries under api/Produtos for callers in the app or developer role. Every
 * action delegates to a Produto load method: the instance ones run on a throwaway object and
 * return a product list, filtered by stock location, product id, category or description text.
 * GetStopVenda uses a static method instead, and it returns plain integers rather than products.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CoreApi.Models;
using System.Threading.Tasks;

namespace CoreApi.Controllers
{
    [Produces("application/json")]
    [Route("api/Produtos")]
    public class ProdutosController : Controller
    {
        [HttpGet]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Produto>> Get()
        {
            Produto produto = new Produto();
            return await produto.CarregaProdutos();
        }

        [HttpGet("GetByLocalEstoque/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Produto>> GetProdutosByLocalEstoque(int id)
        {
            Produto produto = new Produto();
            return await produto.CarregaProdutosByLocalEstoque(id);
        }

        /// <summary>
        /// The id here binds as a long, while the other filters take ints. The result is still a
        /// list, so a missing id yields whatever the model returns for no match.
        /// </summary>
        [HttpGet("GetById/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Produto>> GetProdutosById(long id)
        {
            Produto produto = new Produto();
            return await produto.CarregaProdutosById(id);
        }

        [HttpGet("GetByCategoriaId/{categoria}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Produto>> GetProdutosCategoria(int categoria)
        {
            Produto produto = new Produto();
            return await produto.CarregaProdutosCategoria(categoria);
        }

        /// <summary>
        /// The search text is a single path segment, passed to the model exactly as routing decoded
        /// it.
        /// </summary>
        [HttpGet("GetByDescricao/{pesquisa}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Produto>> GetProdutosByDescricao(string pesquisa)
        {
            Produto produto = new Produto();
            return await produto.CarregaProdutosByDescricao(pesquisa);
        }

        [HttpGet("GetStopVenda")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<int>> GetStopVendaProdutos()
        {
            // Static call, so no Produto instance is created. The response is a JSON array of
            // integers.
            return await Produto.CarregaStopVendaProdutos();
        }

    }
}
