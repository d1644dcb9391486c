using CoreApi.Models;
using Microsoft.AspNetCore.Identity;

namespace CoreApi.Repositories
{
    public static class UserRepository
    {
        // Usuários da API, listados em appsettings.json (seção Usuarios, com o hash da senha do PasswordHasher); um objeto novo a cada chamada
        public static User Get(string username, string password)
        {
            // A missing Usuarios section gives an empty list, so every login returns null
            var usuarios = Program.Configuration.GetSection("Usuarios").Get<List<User>>() ?? new List<User>();
            var hasher = new PasswordHasher<User>();
            // The username match is exact and case-sensitive, and the first match wins. A null
            // password never matches. SuccessRehashNeeded counts as a match because only Failed is
            // refused.
            return usuarios.FirstOrDefault(x => x.Username == username && password != null && hasher.VerifyHashedPassword(x, x.Password, password) != PasswordVerificationResult.Failed);
        }
    }
}
