using System.Security.Cryptography;
using System.Text;
using CoreApi.Stubs;

namespace CoreApi.Models
{
    public class Licenca
    {
        // Quantidade de terminais liberados pela licença
        public int QtdLiberado { get; set; }

        // Identificador estável desta máquina, no formato GUID
        public static string GetGuid()
        {
            string maquina = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(maquina))).ToString();
        }

        // A licença só existe quando a autoridade de licenças a aceita para o GUID desta máquina
        public static Licenca GetLicenca(string licenca)
        {
            int? qtdLiberado = AutoridadeLicenca.Valida(licenca, GetGuid());
            return qtdLiberado == null ? null : new Licenca { QtdLiberado = qtdLiberado.Value };
        }
    }
}
