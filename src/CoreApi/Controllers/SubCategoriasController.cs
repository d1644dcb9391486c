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
            var result = await subCategoria.CarregaSubCategorias();
            return result;
        }

        [HttpGet("GetByLocalEstoque/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<SubCategoria>> GetSubCategoriasByLocalEstoque(int id)
        {
            SubCategoria subCategoria = new();
            var result = await subCategoria.CarregaSubCategoriasByLocalEstoque(id);
            return result;
            
        }
    }
}
