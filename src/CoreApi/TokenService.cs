/*
 * Issues a JWT carrying name and role claims that expires twelve hours after creation, signed with
 * HMAC-SHA256 over the ASCII bytes of Jwt:Chave.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using CoreApi.Models;
using Microsoft.IdentityModel.Tokens;

namespace CoreApi
{
    public static class TokenService
    {
        public static string GenerateToken(User user)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            // The key is read through Program.Configuration, so this works only after Main has
            // assigned that property.
            var key = Encoding.ASCII.GetBytes(Program.Configuration["Jwt:Chave"]);
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                {
                    new Claim(ClaimTypes.Name, user.Username),
                    new Claim(ClaimTypes.Role, user.Role)
                }),
                Expires = DateTime.UtcNow.AddHours(12),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
            };
            return tokenHandler.WriteToken(tokenHandler.CreateToken(tokenDescriptor));
        }
    }
}
