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
            FormaPagamento fp = new FormaPagamento();
            IEnumerable<FormaPagamento> formasPagamento = await fp.CarregaFormaPagamentos();

            return formasPagamento;
        }

        [HttpGet("Itens")]
        [Authorize(Roles = "app,developer")]
        public async Task<IEnumerable<FormaPagamentoItem>> GetItens()
        {
            FormaPagamentoItem fpi = new FormaPagamentoItem();
            IEnumerable<FormaPagamentoItem> formasPagamento = await fpi.CarregaItemFormaPagamentos();
            return formasPagamento;
        }
    }
}
