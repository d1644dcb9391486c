/*
 * Answers GET api/Atendentes by creating an Atendente, awaiting its CarregaAtendentes and
 * returning that collection as JSON.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CoreApi.Models;
using Microsoft.AspNetCore.Mvc;

namespace CoreApi.Controllers
{
    [Produces("application/json")]
    [Route("api/Atendentes")]
    public class AtendentesController : Controller
    {
        [HttpGet]
        public async Task<IEnumerable<Atendente>> Get()
        {
            Atendente atendente = new Atendente();
            return await atendente.CarregaAtendentes();
        }
    }
}
