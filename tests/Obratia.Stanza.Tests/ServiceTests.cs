/*
 * Checks that need no running service. A data migration is run against a fresh database file,
 * export file names are built from templates, alias JSON is read into the right subclass and
 * validated, and spelling is checked against a tiny dictionary written beside the test assembly.
 * The spell check test gives SpellCheck its own GlobalWords list, so words added there exist only
 * for that checker.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Obratia.Stanza.AppSettings;
using Obratia.Stanza.Appsettings.Dto;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Persistence;
using Xunit;
using DataMigration = Obratia.Stanza.Migrations.DataMigrations.TtmlDocument;

namespace Obratia.Stanza.Tests;

public class ServiceTests
{
    private const string LegacyTtml =
        "<tt xmlns=\"http://www.w3.org/ns/ttml\" xml:lang=\"en\"><head /><body><div>" +
        "<p xml:id=\"AAAAAA\" begin=\"0s\" end=\"1s\">One</p><p xml:id=\"AAAAAB\" begin=\"1s\" end=\"2s\">Two</p></div></body></tt>";

    [Fact]
    public void TtmlDocumentDataMigration_MovesLegacyTextIntoParagraphsOnce()
    {
        var path = Path.Combine(Path.GetTempPath(), $"stanza-{Guid.NewGuid():N}.db");
        using var db = new StanzaDbContext($"Data Source={path};Pooling=False");
        db.Database.Migrate();
        var project = new Project("p", null);
        var program = new Program("one", project.Id);
        project.Programs.Add(program);
        db.Projects.Add(project);
        db.SaveChanges();
        // Raw SQL writes the legacy TTML straight into the Ttml column, past the entity model, so
        // the row looks like data from before the migration. ExecuteSql turns the interpolated
        // values into parameters.
        db.Database.ExecuteSql($"UPDATE Programs SET Ttml = {LegacyTtml} WHERE Id = {program.Id}");

        // NeedsMigration must be true with legacy text and false after MigrateUp; this pair is
        // what keeps the migration to a single run.
        Assert.True(DataMigration.NeedsMigration(db));
        DataMigration.MigrateUp(NullLogger.Instance, db);

        Assert.False(DataMigration.NeedsMigration(db));
        // Clearing the tracker makes the query below read from the database instead of returning
        // entities already in memory.
        db.ChangeTracker.Clear();
        var migrated = db.Programs.Include(p => p.Document.Paragraphs).Single();
        // Ordering by Seq and parsing each stored element checks both the paragraph text and its
        // order.
        Assert.Equal(new[] { "One", "Two" }, migrated.Document.Paragraphs.OrderBy(p => p.Seq).Select(p => System.Xml.Linq.XElement.Parse(p.Element).Value));
    }

    [Fact]
    public void ExportFilenameResolver_FillsPlaceholdersAndReplacesUnsafeCharacters()
    {
        var project = new Project("News: 9/11", null);
        // With no template the name is the project name plus _export, with ':' and '/' each
        // replaced by '_': 'News: 9/11' becomes 'News_ 9_11_export'.
        Assert.Equal("News_ 9_11_export",
            ExportFilenameResolver.Resolve(null, project, "Program A", "/media/clip.mxf", null, OperationType.ExportTtml));
        // {videoname} takes the media file name without folder or extension (clip), the other
        // known placeholders are filled, and {Unknown} stays as written.
        Assert.Equal("clip-Program A-ann-ExportMcc-{Unknown}",
            ExportFilenameResolver.Resolve("{videoname}-{ProgramName}-{UserName}-{OperationType}-{Unknown}", project,
                "Program A", "/media/clip.mxf", "ann", OperationType.ExportMcc));
    }

    [Fact]
    public void AliasDtoConverter_ReadsTheClassItsTypeNames_AndValidatorChecksIt()
    {
        // The converter picks the concrete class from the type field. That field may be a name
        // such as GenericS3 or a number such as 1, and the capitalised property names in the
        // second JSON still bind.
        var settings = new JsonSerializerSettings { Converters = { new AliasDtoConverter() } };

        var s3 = JsonConvert.DeserializeObject<AliasDto>("{\"type\":\"GenericS3\",\"name\":\"n\",\"path\":\"\",\"bucket\":\"b\",\"serviceUrl\":\"ftp://x\"}", settings);

        var generic = Assert.IsType<GenericS3AliasDto>(s3);
        Assert.Equal("b", generic.Bucket);
        // The only message for this S3 alias is about the ftp URL, so its empty path is accepted.
        // The physical alias below is rejected for an empty path.
        Assert.Equal(new[] { "Alias service URL must be an http or https URL" }, AliasValidator.ValidateDto(generic));
        Assert.IsType<NetworkAliasDto>(JsonConvert.DeserializeObject<AliasDto>("{\"Type\":1,\"Name\":\"n\",\"Path\":\"p\"}", settings));
        // A name of spaces alone counts as empty, and both messages come back in this order.
        Assert.Equal(new[] { "Alias name must not be empty", "Alias path must not be empty" },
            AliasValidator.ValidateDto(new PhysicalAliasDto { Name = " ", Path = "" }));
    }

    [Fact]
    public async Task SpellCheck_UsesDictionaryGlobalWordsAndIgnoredWords()
    {
        // A minimal affix file and a three-word dictionary named zz_TEST are written into the
        // dictionaries folder; language zz resolves to it as zz-TEST.
        var folder = Path.Combine(AppContext.BaseDirectory, "dictionaries");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "zz_TEST.aff"), "SET UTF-8\nTRY esianrtolcdugmphbyfvkwz\n");
        File.WriteAllText(Path.Combine(folder, "zz_TEST.dic"), "3\nhello\nworld\ncaption\n");
        var global = new GlobalWords();
        var checker = new SpellCheck(global);

        Assert.Equal("zz-TEST", SpellCheck.GetDictionaryName("zz"));
        // A capitalised word and the punctuation around words still pass.
        Assert.True(await checker.CheckAll("zz", "u", "p1", "Hello, world!"));
        Assert.False(await checker.Check("zz", "u", "p1", "helo"));
        Assert.Contains("hello", await checker.Suggest("zz", "u", "helo"));
        // Ignore is given p1, so afterwards 'helo' passes for p1 but still fails for p2.
        checker.Ignore("zz", "p1", "helo");
        Assert.True(await checker.Check("zz", "u", "p1", "helo"));
        Assert.False(await checker.Check("zz", "u", "p2", "helo"));
        // The word is added as 'Stanza' and then accepted in lower case for p2, through the
        // GlobalWords list.
        Assert.IsType<Success>(await checker.AddGlobalSpelling("zz", "Stanza"));
        Assert.True(await checker.Check("zz", "u", "p2", "stanza"));
    }

    /// <summary>
    /// Keeps global spellings in one list for the checker's lifetime and returns it for any
    /// language.
    /// </summary>
    private class GlobalWords : Obratia.Stanza.Settings.Managers.ISpellingSettingsManager
    {
        private readonly List<string> _words = new();
        public IEnumerable<string> GetGlobalSpellings(string language) => _words;
        public Result AddGlobalSpelling(string language, string word)
        {
            _words.Add(word);
            return new Success();
        }
    }
}
