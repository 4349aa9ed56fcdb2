// Stands in for the Telestream Vantage workflow server's REST API: a workflow's JobInputs, job submission, the jobs kept.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace VantageStandIn;

/// <summary>
/// Workflows come from the JSON file given as --workflows file.json, read on each request: {"&lt;workflow id&gt;": JobInputs
/// reply ({Medias, Attachments, Variables, Labels})}. A submitted job is kept when its workflow exists and each media
/// input names a file that exists or a URL that answers; otherwise the reply carries the zero job id, as the server does on a failed submit.
/// </summary>
public static class Program
{
    private static readonly HttpClient Http = new();

    private static async Task<bool> Answers(string url)
    {
        try
        {
            return (await Http.GetAsync(url)).IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var file = Path.GetFullPath(builder.Configuration["workflows"] ?? "workflows.json");
        var app = builder.Build();
        var jobs = new ConcurrentDictionary<Guid, JsonObject>();

        JsonNode? Workflow(Guid id) => File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))?[id.ToString()] : null;

        app.MapGet("/rest/Workflows/{id:guid}/JobInputs", (Guid id) =>
            Workflow(id) is { } inputs ? Results.Text(inputs.ToJsonString(), "application/json") : Results.NotFound());

        app.MapPost("/rest/Workflows/{id:guid}/Submit", async (Guid id, HttpRequest request) =>
        {
            var job = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            var medias = job["Medias"]?.AsArray() ?? [];
            var files = medias.SelectMany(m => m!["Files"]!.AsArray().Select(f => (string)f!)).ToList();
            var accepted = Workflow(id) is not null && files.Count > 0;
            foreach (var f in files)
                accepted &= f.StartsWith("http") ? await Answers(f) : File.Exists(f);
            var jobId = accepted ? Guid.NewGuid() : Guid.Empty;
            if (accepted)
            {
                job["WorkflowIdentifier"] = id.ToString();
                jobs[jobId] = job;
            }
            return Results.Text(new JsonObject { ["JobIdentifier"] = jobId.ToString() }.ToJsonString(), "application/json");
        });

        app.MapGet("/rest/Workflows/{id:guid}/Jobs", (Guid id) =>
            Results.Text(new JsonArray(jobs.Values.Where(j => (string?)j["WorkflowIdentifier"] == id.ToString())
                .Select(j => j.DeepClone()).ToArray()).ToJsonString(), "application/json"));

        return app;
    }
}
