/*
 * Handles barcode lookups posted to api/Consulta. The body carries a key, a company number and a
 * barcode, and the lookup runs through a new Conn only when the key matches the expected string.
 */
using System;
using CoreApi.Connector;
using CoreApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace CoreApi.Controllers
{
  [Produces("application/json")]
  [Route("api/Consulta")]
  public class ConsultaController : Controller
  {
    public class PostParametersConsulta
    {
      [JsonProperty("key")]
      public string Key { get; set; }

      [JsonProperty("empresa")]
      public Int32 Empresa { get; set; }

      [JsonProperty("barcode")]
      public string Barcode { get; set; }
    }

    [HttpPost]
    [Authorize(Roles = "app,developer")]
    public Consulta Post([FromBody]PostParametersConsulta value)
    {
      // Comparing from the literal side, with value?.Key, means a missing body or a null Key
      // returns null instead of throwing.
      if ("CONSULTA_KEY_PLACEHOLDER".Equals(value?.Key))
      {
        Conn conn = new Conn();
        return conn.GetConsulta(value.Empresa, value.Barcode);
      }
      else
        return null;
    }

   
  }
}
