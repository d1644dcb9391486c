/*
 * Maps the api/Comanda HTTP routes onto the order-ticket models Comanda, ComandaItens, ComandaSMS,
 * ComandaGrupo and ComandaFormaPagamento. Each action builds a fresh model instance, or calls a
 * static method, and awaits one async method on it, so the controller keeps no state between
 * requests. Every action requires the app or developer role. PostComanda is the only action that
 * checks its input. It relies on the PermiteRelerCorpo filter to buffer the body, so that
 * LeCorpoRecebido can rewind and log it when validation fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CoreApi.Models;
using CoreApi.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.IdentityModel.Tokens;

namespace CoreApi.Controllers
{
    [Produces("application/json")]
    [Route("api/Comanda")]
    public class ComandaController : Controller
    {
        [HttpGet]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Comanda>> Get()
        {
            Comanda cmd = new Comanda();
            return await cmd.CarregaComandas();
        }

        [HttpGet("{id}/Item")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<ComandaItens>> GetItensComandaById(int id)
        {
            ComandaItens cmdi = new ComandaItens();
            return await cmdi.CarregaItensComanda(id);
        }

    // GET api/comanda/5
    [HttpGet("{id}", Name = "Get")]
    [Authorize(Roles = "app,developer")]
    public async Task<IEnumerable<Comanda>> Get(int id)
        {
            Comanda cmd = new Comanda();
            return await cmd.CarregaComanda(id);
        }

        [HttpGet("GetTravadas")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Comanda>> GetComandasTravadas()
        {
            Comanda cmd = new Comanda();
            return await cmd.CarregaComandasTravadas();
        }

        [HttpGet("CarregaListaSMSNaoEnviados")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<ComandaSMS>> CarregaListaSMSNaoEnviados()
        {
            ComandaSMS cmdSMS = new ComandaSMS();
            return await cmdSMS.CarregaListaSMSNaoEnviados();
        }

        [HttpGet("CarregaListaSMSEnviados")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<ComandaSMS>> CarregaListaSMSEnviados()
        {
            ComandaSMS cmdSMS = new ComandaSMS();
            return await cmdSMS.CarregaListaSMSEnviados();
        }

        [HttpGet("ComandaIdPeloNumero/{numero}")]
        [Authorize(Roles = "app,developer")]
        public async Task<Comanda.RetComandaIdPeloNumero> ComandaIdPeloNumero(int numero)
        {
            Comanda cmd = new Comanda();
            return await cmd.ComandaIdPeloNumero(numero);
        }

        [HttpGet("ComandaIdByTag/{tag}")]
        [Authorize(Roles = "app,developer")]
        public async Task<Comanda.RetComandaIdByTag> ComandaIdByTag(string tag)
        {
            Comanda cmd = new Comanda();
            return await cmd.ComandaIdByTag(tag);
        }


        /// <summary>
        /// This route has one more segment than Grupo/{idGrupo} below, which is how routing tells
        /// the two group queries apart.
        /// </summary>
        [HttpGet("Grupo/{idGrupo}/{idComandaAtual}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<ComandaGrupo>> GetComandasGrupo(int idGrupo, int idComandaAtual)
        {
            ComandaGrupo grupo = new ComandaGrupo();
            return await grupo.CarregaComandaGrupo(idGrupo, idComandaAtual);
        }

        [HttpGet("Grupo/{idGrupo}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Comanda>> GetComandasPeloGrupo(int idGrupo)
        {
            Comanda cmd = new Comanda();
            return await cmd.CarregaComandaPeloGrupo(idGrupo);
        }

        [HttpGet("ComandasAbertas")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Comanda.RetComandasAbertas>> ComandasAbertas()
        {
            Comanda cmd = new Comanda();
            return await cmd.ComandasAbertas();
        }

        [HttpGet("EntregaPorMesa/{mesa}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Comanda>> EntregaPorMesa(int mesa)
        {
            Comanda cmd = new Comanda();
            return await cmd.CarregaComandaPorMesa(mesa);
        }

        [HttpGet("EntregaPorTag/{tag}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Comanda>> EntregaPorTag(String tag)
        {
            Comanda cmd = new Comanda();
            return await cmd.CarregaComandaPorTagEntrega(tag);
        }

        [HttpGet("EntregaPorComandaId/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<Comanda>> EntregaPorComandaId(int id)
        {
            Comanda cmd = new Comanda();
            return await cmd.CarregaComandaPorComandaIdEntrega(id);
        }

    // POST api/comanda
    [HttpPost]
        [Authorize(Roles = "app,developer")]
        [PermiteRelerCorpo]
        public async Task<ActionResult<bool>> PostComanda([FromBody] PostComandaParameters pc)
        {
            // The controller has no ApiController attribute, so invalid model state does not
            // produce an automatic 400. This check returns 400 with the ModelState when the body
            // is missing, when Cmd or Cmdi did not bind, or when any binding error was recorded.
            if (pc == null || pc.Cmd == null || pc.Cmdi == null || !ModelState.IsValid)
            {
              Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " [PostComanda] Corpo inválido, comanda não gravada");
              foreach (var item in ModelState.Where(m => m.Value.Errors.Count > 0))
              {
                foreach (var erro in item.Value.Errors)
                {
                  // Deserialization failures often leave ErrorMessage empty and put the detail in
                  // the exception, so the exception's message is the fallback.
                  Console.WriteLine("    Campo[" + item.Key + "] " + (string.IsNullOrEmpty(erro.ErrorMessage) ? erro.Exception?.Message : erro.ErrorMessage));
                }
              }
              // Binding has already consumed the body. Reading it again works only because the
              // PermiteRelerCorpo filter enabled buffering before binding ran.
              Console.WriteLine("    Corpo: " + await LeCorpoRecebido());
              return BadRequest(ModelState);
            }

            Comanda cmd = new Comanda();
            try
            {
              // The bool from GravaComanda converts implicitly to ActionResult<bool> and is sent
              // with a 200.
              return await cmd.GravaComanda(pc.Cmd, pc.Cmdi);
            }
            catch (RequisicaoEmProcessamentoException)
            {
              // A RequisicaoEmProcessamentoException from the save becomes HTTP 409. Any other
              // exception propagates out of the action.
              return Conflict();
            }
        }

    /// <summary>
    /// Binds the body object whose Cmd and Cmdi properties carry the header and its items. Both are
    /// required by the null check in PostComanda.
    /// </summary>
    [BindProperties]
    public class PostComandaParameters
    {
      public Comanda Cmd { get; set; }
      public ComandaItens[] Cmdi { get; set; }
    }

    // Habilita múltiplas leituras do corpo da requisição (necessário p/ log de corpo inválido)
    private class PermiteRelerCorpoAttribute : Attribute, IResourceFilter
    {
      /// <summary>
      /// Buffering makes the request stream seekable. Without it, CanSeek stays false and
      /// LeCorpoRecebido can only report that the body is unavailable.
      /// </summary>
      public void OnResourceExecuting(ResourceExecutingContext context) => context.HttpContext.Request.EnableBuffering();
      public void OnResourceExecuted(ResourceExecutedContext context) { }
    }

    /// <summary>
    /// Returns the raw body as text for logging. It never throws: any read failure comes back as a
    /// descriptive string, so logging a bad request cannot turn the 400 into a 500.
    /// </summary>
    private async Task<string> LeCorpoRecebido()
        {
            try
            {
                if (!Request.Body.CanSeek) return "(indisponível)";
                // Resets to the start because model binding has already read the stream to its
                // end.
                Request.Body.Position = 0;
                // leaveOpen keeps the request stream open when the reader is disposed, since the
                // framework still owns it.
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8, leaveOpen: true))
                {
                    var corpo = await reader.ReadToEndAsync();
                    // Caps the logged body at 8000 characters. For example, a 10000-character body
                    // is logged as its first 8000 characters followed by the truncation marker.
                    return corpo.Length > 8000 ? corpo.Substring(0, 8000) + "...(truncado)" : corpo;
                }
            }
            catch (Exception ex) { return "(falha ao ler: " + ex.Message + ")"; }
        }

        [HttpPost("InsereOffLine")]
        [Authorize(Roles = "app,developer")]
        public async Task PostComandaOffLine([FromBody] Comanda cmd)
        {
            // The bound object serves both as the instance and as the argument of its own insert
            // method.
            await cmd.InsereComandaOffLine(cmd);
        }

    // POST api/comanda/id/Item/GravaTodos
    [HttpPost("{id}/Item/GravaTodos")]
        [Authorize(Roles = "app,developer")]
        public async Task PostTodosItensComanda(int id, [FromBody] ComandaItens[] cmdi)
        {

            ComandaItens comandaItens = new ComandaItens();
            // The whole array goes to the model in one call, with null as the second argument.
            await comandaItens.InsereTodosItensComanda(cmdi, null);
        }

        // POST api/comanda/id/GravaPagamentos
        [HttpPost("{id}/GravaPagamentos")]
        [Authorize(Roles = "app,developer")]
        public async Task PostGravaPagamentos(int id, [FromBody] ComandaFormaPagamento[] cmdfp)
        {

            ComandaFormaPagamento comandaFP = new ComandaFormaPagamento();
            await comandaFP.InsereTodasFormasPagamentoComanda(cmdfp);
        }

        // POST api/comanda/TravaComanda
        [HttpPost("TravaComanda")]
        [Authorize(Roles = "app,developer")]
        public async Task<int> TravaComanda([FromBody] Comanda cmd)
        {
            // Returns the int produced by the model's lock operation unchanged.
            return await cmd.TravaComanda(cmd);
        }

        // POST api/comanda/TravaComandaById
        [HttpPost("TravaComandaById/{id}/{usuario}/{novaRequisicao}")]
        [Authorize(Roles = "app,developer")]
        public async Task<long> TravaComandaById(int id, string usuario, bool novaRequisicao)
        {
            // novaRequisicao comes from the path. Because ModelState is not checked here, a
            // segment that doesn't parse as a bool binds as false and the call still runs.
            return await Comanda.TravaComandaById(id, usuario, novaRequisicao);
        }

  // POST api/comanda/DestravaComanda/id
  [HttpPost("DestravaComanda/{id}/{idRequisicao}")]
  [Authorize(Roles = "app,developer")]
  public async Task DestravaComanda(int id, long idRequisicao)
  {
      Comanda cmd = new Comanda();
      // The release needs both the comanda id and an idRequisicao, which is a long, the same type
      // that TravaComandaById returns.
      await cmd.DestravaComanda(id, idRequisicao);
  }

        // POST api/comanda/ExtratoComanda
        [HttpPost("ExtratoComanda/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task ExtratoComanda(int id)
        {
            Comanda cmd = new Comanda();
            await cmd.ExtratoComanda(id);
        }

    // POST api/comanda/ImpressaoGrupoComanda
    [HttpPost("ImpressaoGrupoComanda/{id}")]
    [Authorize(Roles = "app,developer")]
    public async Task ImpressaoGrupoComanda(int id)
    {
    Comanda cmd = new Comanda();
    await cmd.ImpressaoGrupoComanda(id);
    }

        public class EntregaTodosParameters
        {
            public string Acao { get; set; }
            public string ObsEntrega { get; set; }
        }

        [HttpPost("{id}/EntregaTodos")]
        [Authorize(Roles = "app,developer")]
        public async Task EntregaTodos(int id, [FromBody] EntregaTodosParameters p)
        {
            ComandaItens cmd = new ComandaItens();
            await cmd.AtualizaStatusEntregaTodos(id, p.Acao, p.ObsEntrega);
        }

        public class TransferirComandaParameters
        {
            public int idComandaOld { get; set; }
            public int idComandaNew { get; set; }
            public int numeroNew { get; set; }
        }

        [HttpPost("TransferirComanda")]
        [Authorize(Roles = "app,developer")]
        public async Task<bool> TransferirComanda([FromBody] TransferirComandaParameters tcp)
        {
            Comanda cmd = new Comanda();
            // The move is driven by three body fields: the source comanda id, the target comanda
            // id and the target number.
            return await cmd.TransferirComanda(tcp.idComandaOld, tcp.idComandaNew, tcp.numeroNew);
        }

        public class GravaSMSNFPParameters
        {
            public bool enviaSMS { get; set; }
            public string fone { get; set; }
            public bool nfp { get; set; }
            public string cpfcnpj { get; set; }
        }

        [HttpPut("GravaSMSNFP/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task GravaSMSNFP(int id, [FromBody] GravaSMSNFPParameters p)
        {
            Comanda cmd = new Comanda();
            // Sends the SMS flag and phone number, and the NFP flag and CPF/CNPJ, to the model in
            // one update.
            await cmd.GravaSMSNFP(id, p.enviaSMS, p.fone, p.nfp, p.cpfcnpj);
        }

        public class GravaSMSEnviadoParameter
        {
            public string enviado { get; set; }
        }

        [HttpPut("GravaSMSEnviado/{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task GravaSMSEnviado(int id, [FromBody] GravaSMSEnviadoParameter p)
        {
            Comanda cmd = new Comanda();
            await cmd.GravaSMSEnviado(id, p.enviado);
        }


        // PUT api/comanda/id
        [HttpPut("{id}")]
        [Authorize(Roles = "app,developer")]
        public void Put(int id, [FromBody] string value)
        {
        }

        public class AtualizaMesaParameters
        {
            /// <summary>
            /// Nullable so that a body without a table number binds as null, which is passed to the
            /// model unchanged.
            /// </summary>
            public int? Mesa { get; set; }
        }

        [HttpPut("{id}/Mesa")]
        [Authorize(Roles = "app,developer")]
        public async Task AtualizaMesa(int id, [FromBody] AtualizaMesaParameters p)
        {
            Comanda cmd = new Comanda();
            await cmd.AtualizaMesa(id, p.Mesa);
        }

        public class ItemEntregaParameters
        {
            public string Status { get; set; }
            public string ObsEntrega { get; set; }
        }

        [HttpPut("{idComanda}/ItemEntrega/{idItem}")]
        [Authorize(Roles = "app,developer")]
        public async Task ItemEntrega(int idComanda, int idItem, [FromBody] ItemEntregaParameters p)
        {
            ComandaItens cmd = new ComandaItens();
            // The item is addressed by both the comanda id and the item id, taken from the route.
            await cmd.AtualizaStatusEntrega(idComanda, idItem, p.Status, p.ObsEntrega);
        }

        //DELETE api/comanda/id
        [HttpDelete("{id}")]
        [Authorize(Roles = "app,developer")]
        public async Task DeleteComanda(int id)
        {
            Comanda cmd = new Comanda();
            await cmd.ExcluiComanda(id);
        }

        //DELETE api/comanda/id/item
        [HttpDelete("{id}/Item")]
        [Authorize(Roles = "app,developer")]
        public async Task DeleteTodosItensComanda(int id)
        {
            ComandaItens cmdi = new ComandaItens();
            await cmdi.ExcluiTodosItensComanda(id);
        }

    }
}
