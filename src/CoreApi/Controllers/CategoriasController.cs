/*
 * Provides three GET endpoints under api/Categorias, each open to callers in either the app or
 * developer role. Each creates a Categoria and returns a collection from the matching load method:
 * all categories, by id, or by stock location id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CoreApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CoreApi.Controllers
{
    [Produces("application/json")]
    [Route("api/Categorias")]
    public class CategoriasController : Controller
    {
        [HttpGet]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Categoria>> Get()
        {
            Categoria categoria = new Categoria();
            return await categoria.CarregaCategorias();
        }

        /// <summary>
        /// Looks up by id but still returns a collection, so callers receive a sequence rather than
        /// a single item.
        /// </summary>
        [HttpGet("GetById/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Categoria>> GetCategoriasById(int id)
        {
            Categoria categoria = new Categoria();
            return await categoria.CarregaCategoriasById(id);
        }

        [HttpGet("GetByLocalEstoque/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Categoria>> GetCategoriasByLocalEstoque(int id)
        {
            Categoria categoria = new Categoria();
            return await categoria.CarregaCategoriasByLocalEstoque(id);
        }
    }
}
