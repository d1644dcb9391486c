using System.IO;
using CoreApi.Models;
using Microsoft.AspNetCore.Mvc;

namespace CoreApi.Controllers
{
    [Produces("application/json")]
    public class AtualizacaoAppController : Controller
    {
        /// <summary>
        /// Retorna informações da atualização disponível (null se não houver).
        /// GET /api/AtualizacaoApp
        /// </summary>
        [HttpGet]
        [Route("api/AtualizacaoApp")]
        public ActionResult<AtualizacaoDisponivel> Get()
        {
            var atualizacao = AtualizacaoApp.ObtemAtualizacaoDisponivel();

            if (atualizacao == null)
                return NoContent(); // 204 — sem atualizações

            return atualizacao;
        }

        /// <summary>
        /// Faz download do arquivo APK da atualização disponível.
        /// GET /api/AtualizacaoApp/Download
        /// </summary>
        [HttpGet]
        [Route("api/AtualizacaoApp/Download")]
        public IActionResult Download()
        {
            // Availability is checked again, so this returns 404 whenever no update is offered,
            // even if the APK is on disk.
            var atualizacao = AtualizacaoApp.ObtemAtualizacaoDisponivel();

            if (atualizacao == null)
                return NotFound();

            // The stream is handed to the FileResult, which disposes it after sending.
            // FileShare.Read lets simultaneous downloads open the same APK.
            var stream = new FileStream(
                AtualizacaoApp.CaminhoApk,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read
            );

            return File(stream, "application/vnd.android.package-archive", "Solverix8.apk");
        }
    }
}
