/*
 * These tests cover how TtmlDocument parses and writes TTML, how it syncs a new paragraph list,
 * and the SQLite schema that the migrations build. All three tests share the Ttml constant, a
 * document with three timed paragraphs. The database test applies the migrations one id at a time.
 * It writes a project through one context and reads it back through a second one, so the read
 * comes from the file and not from entities the first context still tracks.
 */
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Obratia.Stanza.Persistence;
using Xunit;

namespace Obratia.Stanza.Tests;

public class PersistenceTests
{
    /// <summary>
    /// Three paragraphs a, b and c in one div. The head holds metadata, a style and a region, so
    /// the round trip covers more than the body text.
    /// </summary>
    private const string Ttml =
        "<tt xmlns=\"http://www.w3.org/ns/ttml\" xml:lang=\"en\"><head><metadata><title>t</title></metadata>" +
        "<styling><style xml:id=\"s1\" /></styling><layout><region xml:id=\"r1\" /></layout></head>" +
        "<body region=\"r1\"><div style=\"s1\"><p id=\"a\" begin=\"0s\">One</p><p id=\"b\" begin=\"1s\">Two</p>" +
        "<p id=\"c\" begin=\"2s\">Three</p></div></body></tt>";

    // The order MigrationService.Migrate applies the schema migrations in.
    private static readonly string[] MigrationIds =
    {
        "20220119180127_InitialCreate", "20220217164144_Validation",
        "20220721121525_ChangeCaptionIdsFromGuidToBase64EncodedUint32", "20221129171553_AddUsersAndRoles",
        "20230215132720_AddProjectStatuses", "20230222154336_FixOnDeleteActionWhenUserRoleDeleted",
        "20230222180836_TimecodeTrack", "20240314212144_UndoRedo", "20240505192508_TtmlDocument",
        "20260213221554_OptimizeDatabase",
    };

    /// <summary>
    /// Builds a bare p element in the TTML namespace with only an id attribute and text, the shape
    /// that SyncParagraphs receives in these tests.
    /// </summary>
    private static XElement Para(string id, string text) =>
        new(TtmlDocument.TtmlNamespace + "p", new XAttribute("id", id), text);

    [Fact]
    public void TtmlDocument_RoundTripsTtml()
    {
        // Both sides are parsed again and printed by XDocument, so only the XML content has to
        // match, not the original spacing or layout.
        Assert.Equal(XDocument.Parse(Ttml).ToString(), XDocument.Parse(new TtmlDocument(Ttml).ToTtml()).ToString());
    }

    [Fact]
    public void SyncParagraphs_KeepsUnchangedRowsAndOrdersInsertions()
    {
        var document = new TtmlDocument(Ttml);
        // The rows are captured before the sync so that the later Contains checks can prove the
        // same instances survive instead of being replaced.
        var a = document.Paragraphs.Single(p => p.XmlId == "a");
        var b = document.Paragraphs.Single(p => p.XmlId == "b");

        // Against a, b, c: a is unchanged, x is new between a and b, b's text becomes "Two!", c is
        // dropped and d is appended.
        document.SyncParagraphs(new[] { Para("a", "One"), Para("x", "New"), Para("b", "Two!"), Para("d", "End") });

        // Document order comes from each row's Seq, not from the position of the row in the
        // collection.
        Assert.Equal(new[] { "a", "x", "b", "d" }, document.Paragraphs.OrderBy(p => p.Seq).Select(p => p.XmlId));
        Assert.Contains(a, document.Paragraphs);
        Assert.Contains(b, document.Paragraphs);
        Assert.Contains("Two!", b.Element);
        // After splitting on "<p", index 0 is the text before the first paragraph and index 1 is
        // a, so index 2 must be the new x paragraph in the written output.
        Assert.Contains(">New<", document.ToTtml().Split("<p")[2]);

        // Many rows inserted between two neighbours in one sync keep their order.
        var two = new TtmlDocument(Ttml);
        two.SyncParagraphs(new[] { Para("a", "One"), Para("b", "Two") });
        var many = Enumerable.Range(1, 30).Select(i => Para($"m{i}", $"Row {i}")).ToArray();
        // Thirty rows go into the single gap between a and b in one call, and each needs its own
        // Seq value in order.
        two.SyncParagraphs(new[] { Para("a", "One") }.Concat(many).Append(Para("b", "Two")));
        Assert.Equal(new[] { "a" }.Concat(many.Select(p => (string)p.Attribute("id")!)).Append("b"), two.Paragraphs.OrderBy(p => p.Seq).Select(p => p.XmlId));
    }

    [Fact]
    public void FreshDatabase_MigratedByIds_HasSnapshotSchemaAndStoresPrograms()
    {
        // A unique file name per run keeps runs from sharing a database.
        var path = Path.Combine(Path.GetTempPath(), $"stanza-{Guid.NewGuid():N}.db");
        try
        {
            // With pooling off, disposing the context closes the SQLite file. The second context
            // then opens it afresh, and File.Delete is not blocked by a held connection.
            using (var db = new StanzaDbContext($"Data Source={path};Pooling=False"))
            {
                var migrator = db.Database.GetService<IMigrator>();
                // Migrate(id) targets each migration in turn, so every step is applied separately
                // and in the listed order.
                foreach (var id in MigrationIds)
                    migrator.Migrate(id);

                Assert.Equal(MigrationIds, db.Database.GetAppliedMigrations());
                // No pending model changes means the snapshot left by the last migration matches
                // the current model.
                Assert.False(db.Database.HasPendingModelChanges());
                foreach (var table in db.Model.GetRelationalModel().Tables)
                {
                    var columns = db.Database.SqlQuery<string>($"SELECT name AS Value FROM pragma_table_info({table.Name})").ToList();
                    Assert.All(table.Columns, c => Assert.Contains(c.Name, columns));
                }
                // The Programs table is checked by name for the Ttml column that stores the
                // document.
                Assert.Contains("Ttml", db.Database.SqlQuery<string>($"SELECT name AS Value FROM pragma_table_info('Programs')").ToList());

                var project = new Project("p", null);
                project.Programs.Add(new Program("one", project.Id) { Ttml = Ttml });
                db.Projects.Add(project);
                db.SaveChanges();
            }

            using (var db = new StanzaDbContext($"Data Source={path};Pooling=False"))
            {
                var program = db.Programs.Single();
                // Document is built from the Ttml string read back from the file and yields the
                // three paragraphs.
                Assert.Equal(3, program.Document.Paragraphs.Count);
                Assert.Equal(XDocument.Parse(Ttml).ToString(), XDocument.Parse(program.Ttml).ToString());
            }
        }
        finally
        {
            // Runs even when an assertion fails, so no temp database is left behind.
            File.Delete(path);
        }
    }
}
