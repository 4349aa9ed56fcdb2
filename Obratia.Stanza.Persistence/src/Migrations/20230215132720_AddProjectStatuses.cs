using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Obratia.Stanza.Persistence.Migrations
{
    // Its schema is part of InitialCreate; the migration service applies this step by id.
    [DbContext(typeof(StanzaDbContext))]
    [Migration("20230215132720_AddProjectStatuses")]
    public partial class AddProjectStatuses : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
