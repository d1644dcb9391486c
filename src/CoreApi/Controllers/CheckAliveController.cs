/*
 * Exposes the service's health and licensing endpoints, along with the login that issues tokens.
 * CheckAlive reports the running assembly's version, and Compatibilidade reports two compatibility
 * constants for clients to compare against. Authenticate looks the credentials up in
 * UserRepository and passes the user to TokenService. The licence endpoints read
 * Program.AppConfiguration. GetLicencaApp combines the configured terminal list with the licence's
 * released count.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CoreApi.Repositories;
using CoreApi.Models;
using System;
using System.Reflection;

namespace CoreApi.Controllers
{
    [Produces("application/json")]
    public class CheckAliveController : Controller
    {
        [HttpGet()]
        [Route("api/CheckAlive")]
        public string Get() => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        [HttpGet()]
        [Route("api/Compatibilidade")]
        public object GetCompatibilidade()
        {
          const int repKey = Compatibilidade.VersaoCompatApi;
          const int appKeyMinima = Compatibilidade.VersaoAppExigida;
          
          // The JSON keys are taken from the local constant names, so renaming repKey or
          // appKeyMinima changes the response contract.
          return new { repKey, appKeyMinima };
        }

        [HttpPost]
        [Route("api/autorizador")]
        [AllowAnonymous]
        public ActionResult<dynamic> Authenticate([FromBody]User model)
        {
            // Recupera o usuário
            var user = UserRepository.Get(model.Username, model.Password);

            // Verifica se o usuário existe
            if (user == null)
            {
                // Unknown users and wrong passwords give the same 404 and message, so the response
                // does not say which of the two failed.
                return NotFound(new { message = "Usuário ou senha inválidos" });
            }

            // Gera o Token
            var token = TokenService.GenerateToken(user);

            // Oculta a senha
            user.Password = "";

            // Retorna os dados
            return new
            {
                user = user,
                token = token
            };
        }

        [HttpGet()]
        [Route("api/Guid")]
        public String GetGuid()
        {
          return Licenca.GetGuid();
        }

        [HttpGet()]
        [Route("api/Licenca")]
        public Licenca GetLicenca()
        {
          return Licenca.GetLicenca(Program.AppConfiguration.Licenca);
        }

        [HttpGet("api/LicencaApp/{uuid}")]
        public Licenca GetLicencaApp(String uuid)
        {
          Terminal[] terminais = Program.AppConfiguration.Terminais;
          // A terminal's position in the configured array is its licence slot, so reordering
          // Terminais changes which terminals are licensed.
          int idx = Array.FindIndex( terminais, x => x.chave == uuid);
          if (idx == -1)
          {
            return null;
          }

          Licenca memoValores = Licenca.GetLicenca(Program.AppConfiguration.Licenca);
          // Only the first QtdLiberado terminals get the licence. For example, with QtdLiberado 3,
          // the terminal at index 2 receives it and the one at index 3 gets null, just like an
          // unknown uuid.
          if ((memoValores == null) || (idx >= memoValores.QtdLiberado))
          {
            return null;
          }

          return memoValores;
        }

    }
}
