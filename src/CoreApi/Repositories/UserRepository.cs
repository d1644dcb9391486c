using CoreApi.Models;

namespace CoreApi.Repositories
{
    public static class UserRepository
    {
        // Usuários da API, listados em appsettings.json (seção Usuarios); um objeto novo a cada chamada
        public static User Get(string username, string password)
        {
            var usuarios = Program.Configuration.GetSection("Usuarios").Get<List<User>>() ?? new List<User>();
            return usuarios.FirstOrDefault(x => x.Username == username && x.Password == password);
        }
    }
}
