/*
 * Lists payment methods and payment method items under api/FormaPagamentos. Each action creates an
 * empty model and returns what its async load method produces, for callers in the app or developer
 * role.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CoreApi.Repositories;
using CoreApi.Models;
using System;

namespace CoreApi.Controllers
{
    [Produces("application/json")]
    [Route("api/FormaPagamentos")]
    public class FormaPagamentosController : Controller
    {
        [HttpGet]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<FormaPagamento>> Get()
        {
            // The empty instance exists only to call its load method, and the list it returns is
            // the response.
            FormaPagamento fp = new FormaPagamento();
            return await fp.CarregaFormaPagamentos();
        }

        [HttpGet("Itens")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<FormaPagamentoItem>> GetItens()
        {
            // The items come from a separate model and route, so clients fetch methods and items
            // in two requests.
            FormaPagamentoItem fpi = new FormaPagamentoItem();
            return await fpi.CarregaItemFormaPagamentos();
        }
    }
}
