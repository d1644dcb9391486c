/*
 * Login data; TokenService copies Username and Role into token claims.
 */
namespace CoreApi.Models
{
    public class User
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Role { get; set; }
    }
}
