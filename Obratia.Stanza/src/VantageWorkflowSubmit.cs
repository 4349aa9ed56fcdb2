/*
 * Turns a finished operation's workflow settings into a job submission for the remote workflow
 * host named by its export location. SubmitOperationResult parses the JSON inputs and splits them
 * by TypeCode into attachments, media, labels and plain variables. It resolves file entries
 * through GetFullPath and types values through ConvertValue, then posts the body and checks the
 * job id that comes back. Operations whose export location is not a workflow are ignored, and
 * every other failure surfaces as an exception.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Obratia.Glimpse.Core;
using System;
using Newtonsoft.Json;
using static Obratia.Stanza.Controllers.VantageController;
using System.Linq;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Settings;
using Obratia.Stanza.LongRunningOperations;

namespace Obratia.Stanza;

/// <summary>
/// Submits job to Vantage Workflow when job completes
/// </summary>
public class VantageWorkflowSubmit : IVantageWorkflowSubmit
{
    // Re-use HttpClient to avoid socket exhaustion
    static readonly HttpClient _client = new HttpClient();

    private readonly ILogger<VantageWorkflowSubmit> _logger;

    /// <summary>
    /// Maps alias strings starting with "::" to concrete storage paths for GetFullPath.
    /// </summary>
    private readonly IPhysicalPathResolver _physicalPathResolver;

    public VantageWorkflowSubmit(ILogger<VantageWorkflowSubmit> logger, IPhysicalPathResolver physicalPathResolver)
    {
        _logger = logger;
        _physicalPathResolver = physicalPathResolver;
    }

    public async Task SubmitOperationResult(Operation operation)
    {
        var vantage = operation.ExportLocation;
        // only vantage
        if (!vantage.IsVantageWorkflow)
        {
            return;
        }
        // A workflow export with no host cannot form the request URI, so it fails before the
        // settings are parsed.
        if (string.IsNullOrEmpty(vantage.Host))
        {
            throw new Exception("operation not set to a valid vantage host");
        }
        // inputs are the parameters for the workflow
        var inputs = JsonConvert.DeserializeObject<VantageJobInput[]>(operation.WorkflowSettings);
        // JSON "null" or an empty array ends here, while a null or malformed WorkflowSettings
        // string makes DeserializeObject throw instead.
        if (inputs == null || !inputs.Any())
        {
            throw new Exception("no vantage job inputs");
        }
        // These queries are deferred, so GetFullPath and ConvertValue run only when body is
        // serialized. That happens once for the debug log, outside the try, so their exceptions
        // are not wrapped there, and again for the request content. Attachment and Media values
        // must be strings because of the cast.
        var attachments = inputs
            .Where(s => s.TypeCode == "Attachment")
            .Select(s => new { s.Identifier, File = GetFullPath((string)s.Value, operation), s.Name });

        // Each media entry carries a one-element Files array, while each attachment carries a
        // single File.
        var media = inputs
            .Where(s => s.TypeCode == "Media")
            .Select(s => new { s.Identifier, Files = new string[] { GetFullPath((string)s.Value, operation) }, s.Name });

        // Every input whose TypeCode is not Media, Attachment or Label becomes a typed variable.
        // Label inputs instead contribute their nested Params, each typed the same way.
        var parameters = inputs.Where(s => s.TypeCode != "Media" && s.TypeCode != "Attachment" && s.TypeCode != "Label")
        .Select(s => new { s.Identifier, s.Name, s.TypeCode, Value = ConvertValue(s) });

        var variables = inputs.Where(s => s.TypeCode == "Label")
            .Select(s => new { s.Identifier, s.Name, Params = s.Params.Select(p => new { p.Identifier, p.Category, p.Name,
                p.TypeCode, Value = ConvertValue(p) }) });

        // always work with the final resolved export name
        var body = new
        {
            Attachments = attachments,
            JobName = operation.ResolvedExportFileName,
            Labels = variables,
            Medias = media,
            Priority = 0,
            Variables = parameters
        };

        var requestUri = $"http://{vantage.Host}:{vantage.Port}/Rest/Workflows/{vantage.WorkflowId}/Submit";
        _logger.LogDebug("Vantage submit to: {requestUri}, request body: {body}", requestUri, JsonConvert.SerializeObject(body));

        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
        try
        {
            // The Authorization header is added only for a non-empty token; otherwise the request
            // is sent without credentials.
            if (!string.IsNullOrEmpty(vantage.Token))
            {
                request.Headers.Add("Authorization", "Bearer " + vantage.Token);
            }

            request.Content = new StringContent(JsonConvert.SerializeObject(body),
                Encoding.UTF8,
                "application/json");

            // The operation's token can cancel the send, and the resulting cancellation exception
            // is caught and wrapped below like any other failure.
            using var result = await _client.SendAsync(request, operation.CancellationToken);
            // A non-success status throws here, and the catch turns it into a submit failure.
            result.EnsureSuccessStatusCode();

            var responseBody = await result.Content.ReadAsStringAsync();
            _logger.LogDebug("Vantage response: {response}", responseBody);
            // Vantage job id is in the "JobIdentifier.Value" node
            dynamic value = JsonConvert.DeserializeObject(responseBody);
            // A missing JobIdentifier or Value node yields an empty string, which fails the parse
            // below and reports the whole response body.
            string vantageTaskId = value.JobIdentifier?.Value?.ToString() ?? "";

            if (!Guid.TryParse(vantageTaskId, out var guid))
                throw new Exception("Failed to parse Vantage API response: " + responseBody);

            // A job id that parses but equals the all-zero GUID is rejected with its own message.
            if (vantageTaskId == "00000000-0000-0000-0000-000000000000")
            {
                throw new Exception($"Vantage API returned invalid job id; see Vantage SDK error log for more details");
            }

            _logger.LogInformation("Operation {id} Vantage API submit response {code}, Vantage job id: {jobId}",
                operation.Id, result.StatusCode, guid);
        }
        catch (Exception e)
        {
            // Every failure inside the try, including the checks above, is logged with the
            // operation id. It is then rethrown as a new Exception that carries only the message,
            // so the original exception is not attached.
            _logger.LogError(e, "Operation {id} failed Vantage API submit: {message}",
                operation.Id, e.Message);
            throw new Exception("Vantage submit failed: " + e.Message);
        }
    }

    /// <summary>
    /// Maps an input value to a path the host can read. The literal "Export File" becomes the
    /// operation's exported file, "::"-prefixed aliases are resolved, and anything else passes
    /// through unchanged.
    /// </summary>
    private string GetFullPath(string name, Operation operation)
    {
        // real exported file
        if (name == "Export File")
        {
            string exportFullPath = operation.FileNameFullWithoutExtension;
            var exportOperation = operation.OperationResult as Obratia.Stanza.LongRunningOperations.Operations.ExportOperationResult;
            string exportFilePath = exportOperation?.FilePath;
            // Falls back to the full file name without extension when the result is not an export
            // result or has no FilePath.
            if (string.IsNullOrEmpty(exportFilePath))
                return exportFullPath;
            return exportFilePath;
        }

        if (name.StartsWith("::"))
        {
            GlimPath path = _physicalPathResolver.ResolvePath(name);
            // Local and network paths pass through as their path strings, both S3 kinds become
            // presigned URLs, and any other resolved type throws.
            switch (path)
            {
                case LocalPath localPath:
                    return localPath.Path;
                case NetworkPath networkPath:
                    return networkPath.Path;
                case S3Path s3Path:
                    return ExternalStorageProvider.GetPresignedUrl(path as S3Path);
                case GenericS3Path genericS3Path:
                    return ExternalStorageProvider.GetPresignedUrl(path as GenericS3Path);
            }
            throw new Exception("alias type " + path.GetType().Name + " is not supported.");
        }
        return name;
    }

    /// <summary>
    /// Types a value by TypeCode: floating codes parse to double, integer codes of any width to
    /// long, Boolean to true, and anything else to its string. Boolean gives true only for a
    /// case-insensitive "true". Parsing uses the current culture.
    /// </summary>
    private object ConvertValue(VantageJobInput input)
    {
        try
        {
            switch (input.TypeCode)
            {
                case "Double":
                case "Float":
                    return Double.Parse(input.Value.ToString());
                case "Int32":
                case "Short":
                case "Byte":
                case "Long":
                case "Int":
                    return Int64.Parse(input.Value.ToString());
                case "Boolean":
                    // For example, "TRUE" gives true, while "1" or "yes" gives false.
                    return input.Value.ToString()
                        .Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }
            return input.Value.ToString();
        }
        catch (Exception e) when ((e is FormatException || e is OverflowException) && !string.IsNullOrWhiteSpace(input.Value?.ToString()))
        {
            throw new Exception($"Invalid value for vantage input {input.Name} ({input.TypeCode}): " + e.Message, e);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
