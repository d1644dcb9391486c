/*
 * Exposes JSON endpoints that list SubCategoria records to callers in the app or developer role.
 */
using CoreApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CoreApi.Controllers
{
    [Produces("application/json")]
    [Route("api/SubCategorias")]
    public class SubCategoriasController : Controller
    {
        [HttpGet]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<SubCategoria>> Get()
        {
            SubCategoria subCategoria = new();
            return await subCategoria.CarregaSubCategorias();
        }

        /// <summary>
        /// Each request builds a new SubCategoria and passes the route id unchanged to its
        /// stock-location query.
        /// </summary>
        [HttpGet("GetByLocalEstoque/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<SubCategoria>> GetSubCategoriasByLocalEstoque(int id)
        {
            SubCategoria subCategoria = new();
            return await subCategoria.CarregaSubCategoriasByLocalEstoque(id);
            
        }
    }
}
