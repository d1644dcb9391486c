/*
 * Serves four POST endpoints that list, read, delete and write text files in the directory set by
 * AppConfiguration.DiretorioRede. Each action first compares the body's Key with a fixed string
 * and returns null or false when it differs or the body is missing. The read, delete and write
 * actions then require DentroDoDiretorio to place the target path under that directory. Files hold
 * comma-separated lines, and any exception is printed to the console and becomes null, false or an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CoreApi.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace CoreApi.Controllers
{
    [Produces("application/json")]
    public class ArquivosController : Controller
    {
        /// <summary>
        /// Supplies DiretorioRede, the base directory that every action reads from or writes to.
        /// </summary>
        private readonly IOptions<AppConfiguration> appConfiguration;

        public ArquivosController(IOptions<AppConfiguration> _appConfiguration)
        {
            appConfiguration = _appConfiguration;
        }

        /// <summary>
        /// All four actions are named Post and differ only in route and body type; a wrong key or a
        /// null body returns null here rather than an empty list.
        /// </summary>
        [Route("api/ListarArquivos")]
        [HttpPost]
        public List<ArqRede> Post([FromBody] PostParametersListarArq value)
        {
            if ("<API_KEY>".Equals(value?.Key))
            {
                List<ArqRede> arquivosRede = new List<ArqRede>();
                string caminhoRede = appConfiguration.Value.DiretorioRede;

                try
                {
                    var dir = new DirectoryInfo(caminhoRede);

                    // Lists only *.txt files directly in the directory. A missing directory throws
                    // here, before anything is added, so the caller gets an empty list.
                    var arquivos = dir.GetFiles("*.txt", SearchOption.TopDirectoryOnly);

                    foreach (var file in arquivos)
                    {
                        if (!file.Name.StartsWith(".."))
                            arquivosRede.Add(new ArqRede(file.Name, file.FullName));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                return arquivosRede;
            }
            return null;
        }

        [Route("api/CarregarArquivo")]
        [HttpPost]
        public List<ArqNotaColeta> Post([FromBody] PostParametersCarregarArquivo value)
        {
            if ("<API_KEY>".Equals(value?.Key))
            {
                try
                {
                    string caminhoRede = appConfiguration.Value.DiretorioRede;
                    // The path is built by plain concatenation, so DiretorioRede must end with a
                    // separator or File must start with one: 'rede' + 'A.TXT' gives 'redeA.TXT',
                    // which lies outside 'rede/', so the call returns null.
                    if (!DentroDoDiretorio(caminhoRede, caminhoRede + value.File))
                        return null;
                    var listCompras = new List<ArqNotaColeta>();
                    string linha;

                    using (StreamReader sr = new StreamReader(caminhoRede + value.File))
                    {
                        while ((linha = sr.ReadLine()) != null)
                        {
                            // Splitting ignores quoting. Lines with fewer than two columns are
                            // skipped and extra columns are ignored, so file 'LOJA1.TXT' with the
                            // line '789,3,x' yields ("LOJA1", "789", "3").
                            var colunasArquivo = linha.Split(",");
                            if (colunasArquivo.Length < 2)
                                continue;
                            // If File has no '.TXT' in any case, IndexOf returns -1 and Substring
                            // throws on the first kept line, so the catch returns null; a file
                            // with no kept line still returns an empty list.
                            listCompras.Add(new ArqNotaColeta(
                                value.File.Substring(0, value.File.IndexOf(".TXT", StringComparison.OrdinalIgnoreCase)),
                                colunasArquivo[0],
                                colunasArquivo[1]
                            ));
                        }
                    }
                    return listCompras;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return null;
                }
            }
            return null;
        }

        [Route("api/DeletarArquivo")]
        [HttpPost]
        public bool Post([FromBody] PostParametersDeletarArquivo value)
        {
            if ("<API_KEY>".Equals(value?.Key))
            {
                try
                {
                    // Here File is checked and deleted as given, not prefixed with DiretorioRede,
                    // so it must be a full path like the FullName values the listing returns; a
                    // relative path resolves against the process's current directory.
                    if (!DentroDoDiretorio(appConfiguration.Value.DiretorioRede, value.File))
                        return false;
                    System.IO.File.Delete(value.File);
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }
            }
            return false;
        }

        [Route("api/SalvarArquivo")]
        [HttpPost]
        public bool Post([FromBody] PostParametersSalvarArquivo value)
        {
            if ("<API_KEY>".Equals(value?.Key))
            {
                try
                {
                    string caminhoRede = appConfiguration.Value.DiretorioRede;
                    if (!DentroDoDiretorio(caminhoRede, caminhoRede + value.File))
                        return false;
                    // The StreamWriter creates or overwrites the file. A null Coleta throws only
                    // after the file is opened, which leaves the file empty and returns false.
                    using (StreamWriter objStreamWriter = new StreamWriter(caminhoRede + value.File))
                    {
                        foreach (var coleta in value.Coleta)
                        {
                            objStreamWriter.WriteLine((coleta.Codbarr + "," + coleta.Quantidade + "," + coleta.Validade));
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// GetFullPath collapses '.' and '..' in both paths, and the target must then start with
        /// the base plus a trailing separator. So '/data/rede2/x' fails for base '/data/rede', and
        /// 'rede/../x' is rejected. A null or empty base means the current directory, and case is
        /// ignored only on Windows.
        /// </summary>
        private static bool DentroDoDiretorio(string caminhoRede, string caminho)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(caminhoRede) ? "." : caminhoRede);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
                baseDir += Path.DirectorySeparatorChar;
            string completo = Path.GetFullPath(caminho);
            var comparacao = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return completo.StartsWith(baseDir, comparacao);
        }

        public class PostParametersListarArq
        {
            [JsonProperty("key")] public string Key { get; set; }
        }

        public class PostParametersCarregarArquivo
        {
            [JsonProperty("key")]  public string Key { get; set; }
            [JsonProperty("file")] public string File { get; set; }
        }

        public class PostParametersDeletarArquivo
        {
            [JsonProperty("key")]  public string Key { get; set; }
            [JsonProperty("file")] public string File { get; set; }
        }

        public class PostParametersSalvarArquivo
        {
            [JsonProperty("key")]    public string Key { get; set; }
            [JsonProperty("file")]   public string File { get; set; }
            [JsonProperty("coleta")] public List<ArqColeta> Coleta { get; set; }
        }
    }
}
