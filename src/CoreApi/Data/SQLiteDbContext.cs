/*
 * EF Core context over a SQLite file, CoreApi.db, in the application's base directory. It
 * configures itself in OnConfiguring, so Program can create it with new and migrate it before the
 * host is built.
 */
using CoreApi.Models;
using Microsoft.EntityFrameworkCore;

namespace CoreApi.Data
{
    public class SQLiteDbContext : DbContext
    {
        public DbSet<AppConfig> AppConfig { get; set; }
        public DbSet<AppConfigAmbiente> AppConfigAmbientes { get; set; }
        public DbSet<AppConfigImpressora> AppConfigImpressoras { get; set; }
        public DbSet<AppConfigTerminal> AppConfigTerminais { get; set; }
        public DbSet<Requisicoes> Requisicoes { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite("Data Source=" + Path.Combine(AppContext.BaseDirectory, "CoreApi.db"));
        }
    }
}
