/*
 * Builds the initial SQLite schema: an AppConfig table of scalar settings, a standalone
 * Requisicoes table, and three child tables for environments, printers and terminals. Each child
 * table is tied to AppConfig by a cascading foreign key and indexed on that key. Up creates the
 * parent table before its children so the foreign keys have a target, and Down drops the children
 * before AppConfig.
 */
using CoreApi.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CoreApi.Migrations
{
    /// <summary>
    /// Cria as tabelas de configuração e de requisições, como estavam antes de AddTerminalDescricao.
    /// </summary>
    [DbContext(typeof(SQLiteDbContext))]
    [Migration("20260827200000_Inicial")]
    public class Inicial : Migration
    {
        /// <summary>
        /// Reference-type columns are nullable and value-type columns are not, matching the models'
        /// strings against their non-nullable ints, longs and bools under #nullable disable.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // UpdatedAtUtc is a TEXT column rather than a date type, so the stored string is kept
            // exactly as written and any comparison on it is textual.
            migrationBuilder.CreateTable(
                name: "AppConfig",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    AgrupaImpressao = table.Column<string>(type: "TEXT", nullable: true),
                    CapturaComanda = table.Column<string>(type: "TEXT", nullable: true),
                    CategoriaAdicionais = table.Column<int>(type: "INTEGER", nullable: false),
                    Empresa = table.Column<int>(type: "INTEGER", nullable: false),
                    FormaPagamentos = table.Column<string>(type: "TEXT", nullable: true),
                    HabilitaQrCode = table.Column<string>(type: "TEXT", nullable: true),
                    HabilitaSubcategoria = table.Column<string>(type: "TEXT", nullable: true),
                    Licenca = table.Column<string>(type: "TEXT", nullable: true),
                    PesquisaPorCodigo = table.Column<string>(type: "TEXT", nullable: true),
                    QtdComandas = table.Column<int>(type: "INTEGER", nullable: false),
                    Sistema = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_AppConfig", x => x.Id));

            // Requisicoes has no link to AppConfig. Its long Id still maps to INTEGER, which holds
            // 64-bit values in SQLite, and the bool Retorno is stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "Requisicoes",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Executada = table.Column<string>(type: "TEXT", nullable: true),
                    Retorno = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_Requisicoes", x => x.Id));

            // Every child table carries AppConfigId as a required integer, so each row must name
            // its parent.
            migrationBuilder.CreateTable(
                name: "AppConfigAmbientes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    AppConfigId = table.Column<int>(type: "INTEGER", nullable: false),
                    Nome = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppConfigAmbientes", x => x.Id);
                    // Cascade means that deleting an AppConfig row deletes its environment rows
                    // with it. The printer and terminal tables below repeat the same rule.
                    table.ForeignKey("FK_AppConfigAmbientes_AppConfig_AppConfigId", x => x.AppConfigId, "AppConfig", "Id", onDelete: ReferentialAction.Cascade);
                });

            // IdImpressora is a plain required column, separate from the generated Id. Nothing
            // makes it unique, so two rows may share the same IdImpressora.
            migrationBuilder.CreateTable(
                name: "AppConfigImpressoras",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    AppConfigId = table.Column<int>(type: "INTEGER", nullable: false),
                    IdImpressora = table.Column<int>(type: "INTEGER", nullable: false),
                    Nome = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppConfigImpressoras", x => x.Id);
                    table.ForeignKey("FK_AppConfigImpressoras_AppConfig_AppConfigId", x => x.AppConfigId, "AppConfig", "Id", onDelete: ReferentialAction.Cascade);
                });

            // Terminal rows keep Chave as nullable text and IdTerminal as a required integer. As
            // with printers, neither column is unique.
            migrationBuilder.CreateTable(
                name: "AppConfigTerminais",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    AppConfigId = table.Column<int>(type: "INTEGER", nullable: false),
                    Chave = table.Column<string>(type: "TEXT", nullable: true),
                    IdTerminal = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppConfigTerminais", x => x.Id);
                    table.ForeignKey("FK_AppConfigTerminais_AppConfig_AppConfigId", x => x.AppConfigId, "AppConfig", "Id", onDelete: ReferentialAction.Cascade);
                });

            // These indexes speed up loading a configuration's children by parent. They are not
            // unique, so one AppConfig can own many rows in each child table.
            migrationBuilder.CreateIndex("IX_AppConfigAmbientes_AppConfigId", "AppConfigAmbientes", "AppConfigId");
            migrationBuilder.CreateIndex("IX_AppConfigImpressoras_AppConfigId", "AppConfigImpressoras", "AppConfigId");
            migrationBuilder.CreateIndex("IX_AppConfigTerminais_AppConfigId", "AppConfigTerminais", "AppConfigId");
        }

        /// <summary>
        /// The child tables go first because dropping AppConfig while they still reference it would
        /// violate their foreign keys. Requisicoes has no links, so its place in the order does not
        /// matter.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "AppConfigAmbientes");
            migrationBuilder.DropTable(name: "AppConfigImpressoras");
            migrationBuilder.DropTable(name: "AppConfigTerminais");
            migrationBuilder.DropTable(name: "Requisicoes");
            migrationBuilder.DropTable(name: "AppConfig");
        }
    }
}
