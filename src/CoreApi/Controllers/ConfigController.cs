/*
 * Serves the general configuration and the list of stock locations under api/Config. Each action
 * builds an empty model object and returns the result of its async load method.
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
    [Route("api/Config")]
    public class ConfigController : Controller
    {
        [HttpGet]
        public async Task<Config> Get()
        {
            // A fresh Config instance is created per request, and its load method supplies the
            // whole returned object.
            Config config = new Config();
            return await config.CarregaConfig();
        }
        
        [HttpGet("LocalEstoque")]
        public async Task<IEnumerable<LocalEstoque>> CarregaLocaisEstoque()
        {
            LocalEstoque le = new LocalEstoque();
            return await le.CarregaLocalEstoque();
        }
    }
}
