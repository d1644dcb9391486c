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
        public async Task<IEnumerable<Models.SubCategoria>> Get()
        {
            SubCategoria categoria = new();
            var result = await categoria.CarregaSubCategorias();
            return result;
        }

        [HttpGet("GetByLocalEstoque/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Models.SubCategoria>> GetCategoriasByLocalEstoque(int id)
        {
            SubCategoria provider = new();
            var result = await provider.CarregaSubCategoriasByLocalEStoque(id);
            return result;
            
        }
    }
}
