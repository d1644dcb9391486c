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
            IEnumerable<Produto> produtos = await produto.CarregaProdutos();

            return produtos;
        }

        [HttpGet("GetByLocalEstoque/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Produto>> GetProdutosByLocalEstoque(int id)
        {
            Produto produto = new Produto();
            IEnumerable<Produto> produtos = await produto.CarregaProdutosByLocalEstoque(id);

            return produtos;
        }

        [HttpGet("GetById/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Produto>> GetProdutosById(long id)
        {
            Produto produto = new Produto();
            IEnumerable<Produto> produtos = await produto.CarregaProdutosById(id);

            return produtos;
        }

        [HttpGet("GetByCategoriaId/{categoria}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Produto>> GetProdutosCategoria(int categoria)
        {
            Produto produto = new Produto();
            IEnumerable<Produto> produtos = await produto.CarregaProdutosCategoria(categoria);

            return produtos;
        }

        [HttpGet("GetByDescricao/{pesquisa}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Produto>> GetProdutosByDescricao(string pesquisa)
        {
            Produto produto = new Produto();
            IEnumerable<Produto> produtos = await produto.CarregaProdutosByDescricao(pesquisa);

            return produtos;
        }

        [HttpGet("GetStopVenda")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<int>> GetStopVendaProdutos()
        {
            IEnumerable<int> stopVendaProdutos = await Produto.CarregaStopVendaProdutos();
            return stopVendaProdutos;
        }

    }
}
