/*
 * Builds the SQLite schema through Entity Framework Core migrations: eight tables with their
 * primary keys, foreign keys, delete rules and foreign-key indexes. Up creates each principal
 * table before any table that references it. The references form a chain: UserRoles and
 * ProjectStatuses feed Users and Projects, then Programs, then the Paragraph and UndoRedo tables.
 * ProjectEvent also hangs off Projects. Down removes the same tables in reverse dependency order.
 * Guid and DateTime values are stored as TEXT and bool values as INTEGER, following the SQLite
 * provider's type mapping.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Obratia.Stanza.Persistence.Migrations
{
    /// <summary>
    /// Creates the whole schema of the model snapshot, plus the legacy Programs.Ttml column that the
    /// data migrations read. The later migrations only mark the steps the migration service applies.
    /// </summary>
    [DbContext(typeof(StanzaDbContext))]
    [Migration("20220119180127_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Runs when the migration is applied. Each foreign key is declared inline with its table,
        /// so the order of the CreateTable calls below matters: moving a dependent table above its
        /// principal would reference a table that does not exist yet.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Has no foreign keys, so it can be created first. Projects points at it through
            // StatusId.
            migrationBuilder.CreateTable(
                name: "ProjectStatuses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StepNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectStatuses", x => x.Id);
                });

            // Has no foreign keys either. PermissionFlags is a non-nullable INTEGER, so every role
            // row carries a value.
            migrationBuilder.CreateTable(
                name: "UserRoles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    PermissionFlags = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserRoles", x => x.Id);
                });

            // Must come after UserRoles because of UserRoleId. The hash, salt and iteration count
            // sit side by side in each row. IterationCount is non-nullable while the two strings
            // may be null.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    Salt = table.Column<string>(type: "TEXT", nullable: true),
                    IterationCount = table.Column<int>(type: "INTEGER", nullable: false),
                    UserRoleId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                    // No onDelete is given, so the builder uses its default of no action. While
                    // SQLite enforces foreign keys, a role that is still referenced by a user
                    // cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Users_UserRoles_UserRoleId",
                        column: x => x.UserRoleId,
                        principalTable: "UserRoles",
                        principalColumn: "Id");
                });

            // References both ProjectStatuses and Users, so it is created after them. The
            // Configuration_ columns are all nullable, so a project row can lack that whole group
            // of settings.
            migrationBuilder.CreateTable(
                name: "Projects",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Updated = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DueDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StatusId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AssigneeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Configuration_Mode = table.Column<int>(type: "INTEGER", nullable: true),
                    Configuration_MaxLineCount = table.Column<int>(type: "INTEGER", nullable: true),
                    Configuration_MaxLineLength = table.Column<int>(type: "INTEGER", nullable: true),
                    Configuration_MinDuration = table.Column<double>(type: "REAL", nullable: true),
                    Configuration_MaxDuration = table.Column<double>(type: "REAL", nullable: true),
                    Configuration_MaxCPS = table.Column<double>(type: "REAL", nullable: true),
                    VideoFile = table.Column<string>(type: "TEXT", nullable: true),
                    VideoFileOpen = table.Column<bool>(type: "INTEGER", nullable: false),
                    AvidMobId = table.Column<string>(type: "TEXT", nullable: true),
                    SelectedTimecodeTrack = table.Column<string>(type: "TEXT", nullable: true),
                    UserDefinedTimecode = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Projects", x => x.Id);
                    // Deleting a status keeps its projects and sets their StatusId to null. That
                    // is possible only because StatusId is nullable.
                    table.ForeignKey(
                        name: "FK_Projects_ProjectStatuses_StatusId",
                        column: x => x.StatusId,
                        principalTable: "ProjectStatuses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // In the same way, deleting a user leaves their projects unassigned rather
                    // than removing them.
                    table.ForeignKey(
                        name: "FK_Projects_Users_AssigneeId",
                        column: x => x.AssigneeId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Besides the Document_ columns, the table keeps the Ttml column. ProjectId is
            // non-nullable, so every program belongs to exactly one project.
            migrationBuilder.CreateTable(
                name: "Programs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Ttml = table.Column<string>(type: "TEXT", nullable: true),
                    Document_Tt = table.Column<string>(type: "TEXT", nullable: true),
                    Document_Metadata = table.Column<string>(type: "TEXT", nullable: true),
                    Document_Layout = table.Column<string>(type: "TEXT", nullable: true),
                    Document_Styling = table.Column<string>(type: "TEXT", nullable: true),
                    Document_Body = table.Column<string>(type: "TEXT", nullable: true),
                    Document_Div = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Programs", x => x.Id);
                    // Cascade: deleting a project deletes its programs. Those deletions then
                    // cascade on to the Paragraph and UndoRedo rows of each program.
                    table.ForeignKey(
                        name: "FK_Programs_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Id is an integer key with SQLite AUTOINCREMENT, so ids of deleted events are not
            // handed out again. The payload and origin are each stored as a serialized string next
            // to a type string.
            migrationBuilder.CreateTable(
                name: "ProjectEvent",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Timestamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PayloadSerialized = table.Column<string>(type: "TEXT", nullable: true),
                    PayloadType = table.Column<string>(type: "TEXT", nullable: true),
                    OriginSerialized = table.Column<string>(type: "TEXT", nullable: true),
                    OriginType = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectEvent", x => x.Id);
                    // Cascade: a project's events are removed together with the project.
                    table.ForeignKey(
                        name: "FK_ProjectEvent_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Its key is a long rather than an int, unlike ProjectEvent and UndoRedo. Seq is
            // stored as a REAL, and each paragraph row is tied to one program through
            // TtmlDocumentProgramId.
            migrationBuilder.CreateTable(
                name: "Paragraph",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Seq = table.Column<float>(type: "REAL", nullable: false),
                    XmlId = table.Column<string>(type: "TEXT", nullable: true),
                    Element = table.Column<string>(type: "TEXT", nullable: true),
                    TtmlDocumentProgramId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Paragraph", x => x.Id);
                    // Cascade: deleting a program removes its paragraphs. Because Programs itself
                    // cascades from Projects, deleting a project clears paragraphs two levels
                    // down.
                    table.ForeignKey(
                        name: "FK_Paragraph_Programs_TtmlDocumentProgramId",
                        column: x => x.TtmlDocumentProgramId,
                        principalTable: "Programs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row holds a Patch string and a Kind for one program. Redo is a bool stored as
            // INTEGER 0 or 1, which separates redo entries from undo entries in the same table.
            migrationBuilder.CreateTable(
                name: "UndoRedo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProgramId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Patch = table.Column<string>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", nullable: true),
                    Redo = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UndoRedo", x => x.Id);
                    // Cascade: the undo and redo history goes away with its program.
                    table.ForeignKey(
                        name: "FK_UndoRedo_Programs_ProgramId",
                        column: x => x.ProgramId,
                        principalTable: "Programs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SQLite does not index foreign-key columns by itself. Each foreign key therefore gets
            // its own index here, so lookups by parent and the cascade or set-null work on delete
            // need not scan the child table.
            migrationBuilder.CreateIndex(name: "IX_Users_UserRoleId", table: "Users", column: "UserRoleId");
            migrationBuilder.CreateIndex(name: "IX_Projects_AssigneeId", table: "Projects", column: "AssigneeId");
            migrationBuilder.CreateIndex(name: "IX_Projects_StatusId", table: "Projects", column: "StatusId");
            migrationBuilder.CreateIndex(name: "IX_Programs_ProjectId", table: "Programs", column: "ProjectId");
            migrationBuilder.CreateIndex(name: "IX_ProjectEvent_ProjectId", table: "ProjectEvent", column: "ProjectId");
            migrationBuilder.CreateIndex(name: "IX_Paragraph_TtmlDocumentProgramId", table: "Paragraph", column: "TtmlDocumentProgramId");
            migrationBuilder.CreateIndex(name: "IX_UndoRedo_ProgramId", table: "UndoRedo", column: "ProgramId");
        }

        /// <summary>
        /// Reverses Up by dropping dependent tables before the tables they reference. Dropping a
        /// principal first would leave live foreign keys pointing at a missing table.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Paragraph, ProjectEvent and UndoRedo reference Programs or Projects and nothing
            // references them, so they go first, in any order among themselves.
            migrationBuilder.DropTable(name: "Paragraph");
            migrationBuilder.DropTable(name: "ProjectEvent");
            migrationBuilder.DropTable(name: "UndoRedo");
            // Programs must go before Projects, because each program row points at a project.
            migrationBuilder.DropTable(name: "Programs");
            migrationBuilder.DropTable(name: "Projects");
            // Once Projects is gone, nothing references ProjectStatuses or Users any more. Users
            // must still be dropped before UserRoles, which it references.
            migrationBuilder.DropTable(name: "ProjectStatuses");
            migrationBuilder.DropTable(name: "Users");
            migrationBuilder.DropTable(name: "UserRoles");
        }
    }
}
