/*
 * Defines the EF Core migration that adds the nullable TEXT column Descricao to AppConfigTerminais
 * on SQLite, and Down drops it again. Up and Down must stay inverses so that rolling back restores
 * the earlier schema. BuildTargetModel records the whole model as it stands after this step:
 * AppConfig is the parent of three child tables keyed by AppConfigId, and Requisicoes is a
 * standalone table.
 */
using CoreApi.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CoreApi.Migrations
{
    /// <summary>
    /// Adiciona Descricao na tabela AppConfigTerminais.
    /// Campo String? — nullable, sem valor default exigido.
    /// </summary>
    [DbContext(typeof(SQLiteDbContext))]
    [Migration("20260827205056_AddTerminalDescricao")]
    public class AddTerminalDescricao : Migration
    {
        /// <summary>
        /// The column is nullable with no default, so existing terminal rows stay valid and read
        /// Descricao as NULL until a value is set.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Descricao",
                table: "AppConfigTerminais",
                type: "TEXT",
                nullable: true);
        }

        /// <summary>
        /// Dropping the column discards any descriptions stored in it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Descricao",
                table: "AppConfigTerminais");
        }

        /// <summary>
        /// Describes the model after Up runs, so the AppConfigTerminal entry already includes
        /// Descricao.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The annotation records the EF Core tooling version that produced this model.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.11");

            modelBuilder.Entity("CoreApi.Models.AppConfig", b =>
                {
                    // INTEGER keys marked ValueGeneratedOnAdd leave Id assignment to SQLite when a
                    // row is inserted.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AgrupaImpressao")
                        .HasColumnType("TEXT");

                    b.Property<string>("CapturaComanda")
                        .HasColumnType("TEXT");

                    // Non-nullable int properties map to INTEGER columns that require a value,
                    // while the string properties map to TEXT columns that allow NULL.
                    b.Property<int>("CategoriaAdicionais")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Empresa")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FormaPagamentos")
                        .HasColumnType("TEXT");

                    b.Property<string>("HabilitaQrCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("HabilitaSubcategoria")
                        .HasColumnType("TEXT");

                    b.Property<string>("Licenca")
                        .HasColumnType("TEXT");

                    b.Property<string>("PesquisaPorCodigo")
                        .HasColumnType("TEXT");

                    b.Property<int>("QtdComandas")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Sistema")
                        .HasColumnType("INTEGER");

                    // UpdatedAtUtc is kept as TEXT, so its format is whatever string the model
                    // writes.
                    b.Property<string>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("AppConfig");
                });

            modelBuilder.Entity("CoreApi.Models.AppConfigAmbiente", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AppConfigId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Nome")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AppConfigId");

                    b.ToTable("AppConfigAmbientes");
                });

            modelBuilder.Entity("CoreApi.Models.AppConfigImpressora", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AppConfigId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("IdImpressora")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Nome")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AppConfigId");

                    b.ToTable("AppConfigImpressoras");
                });

            modelBuilder.Entity("CoreApi.Models.AppConfigTerminal", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AppConfigId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Chave")
                        .HasColumnType("TEXT");

                    // This is the column the migration adds; it has no required flag and no length
                    // limit.
                    b.Property<string>("Descricao")
                        .HasColumnType("TEXT");

                    b.Property<int>("IdTerminal")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AppConfigId");

                    b.ToTable("AppConfigTerminais");
                });

            modelBuilder.Entity("CoreApi.Models.Requisicoes", b =>
                {
                    // Requisicoes uses a long key, which is still stored in SQLite's INTEGER type.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Executada")
                        .HasColumnType("TEXT");

                    // The bool Retorno is stored as INTEGER because SQLite has no boolean column
                    // type.
                    b.Property<bool>("Retorno")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Requisicoes");
                });

            // Each child row requires an existing AppConfig through AppConfigId, and deleting an
            // AppConfig also deletes its child rows through the cascade.
            modelBuilder.Entity("CoreApi.Models.AppConfigAmbiente", b =>
                {
                    // The null navigation name means the child entity has no reference back to
                    // AppConfig; only the parent's collection links them.
                    b.HasOne("CoreApi.Models.AppConfig", null)
                        .WithMany("Ambientes")
                        .HasForeignKey("AppConfigId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CoreApi.Models.AppConfigImpressora", b =>
                {
                    b.HasOne("CoreApi.Models.AppConfig", null)
                        .WithMany("Impressoras")
                        .HasForeignKey("AppConfigId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CoreApi.Models.AppConfigTerminal", b =>
                {
                    b.HasOne("CoreApi.Models.AppConfig", null)
                        .WithMany("Terminais")
                        .HasForeignKey("AppConfigId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Declares the three collection navigations on AppConfig that pair with the
            // relationships above.
            modelBuilder.Entity("CoreApi.Models.AppConfig", b =>
                {
                    b.Navigation("Ambientes");

                    b.Navigation("Impressoras");

                    b.Navigation("Terminais");
                });
#pragma warning restore 612, 618
        }
    }
}
