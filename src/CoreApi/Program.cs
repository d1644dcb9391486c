/*
 * Starts the web API. It reads configuration and binds the AppConfiguration section into a static
 * property and an options singleton. It then sets up JWT bearer authentication with a symmetric
 * key from Jwt:Chave and applies pending migrations to the SQLite file. Only after that does it
 * build the pipeline and serve the controllers.
 */
using System.Text;
using CoreApi.Data;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace CoreApi
{
    public class Program
    {
        public static AppConfiguration AppConfiguration { get; set; }

        /// <summary>
        /// Static so that TokenService can read Jwt:Chave without injection; Main sets it before
        /// any request runs.
        /// </summary>
        public static IConfiguration Configuration { get; private set; }

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            Configuration = builder.Configuration;
            AppConfiguration = builder.Configuration.GetSection("AppConfiguration").Get<AppConfiguration>();

            builder.Services.AddSingleton(Options.Create(AppConfiguration));
            builder.Services.AddControllers().AddNewtonsoftJson();
            builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(x =>
            {
                // TokenService signs with the same Jwt:Chave bytes, so if the two keys ever
                // differ, every token fails validation.
                x.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(Configuration["Jwt:Chave"])),
                    ValidateIssuer = false,
                    ValidateAudience = false
                };
            });
            builder.Services.AddAuthorization();

            using (var context = new SQLiteDbContext())
            {
                context.Database.Migrate();
            }

            var app = builder.Build();
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();
            app.Run();
        }
    }
}
