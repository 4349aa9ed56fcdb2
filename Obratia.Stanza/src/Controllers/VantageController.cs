/*
 * Serves a GET endpoint that finds a configured export location by id, calls that location's REST
 * service for a workflow's job inputs, and returns them as a flat list. GetJobInputs validates the
 * location step by step and returns a Failure at the first problem. It then fetches JSON through a
 * shared static HttpClient and hands it to GetInputs. GetInputs maps media, attachments, variables
 * and labels into VantageJobInput objects, using ConvertDefaultValue to type each variable's
 * default. Any exception raised while fetching or mapping ends as a Failure carrying the exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Obratia.Stanza.Settings.Managers;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Obratia.Stanza.Controllers;

[Route("/api/vantage")]
public class VantageController : Controller
{
    private readonly IExportLocationsSettingsManager _exportLocationsSettingsManager;

    public VantageController(IExportLocationsSettingsManager exportLocationsSettingsManager)
    {
        _exportLocationsSettingsManager = exportLocationsSettingsManager;
    }

    [HttpGet]
    [Route("workflow/{exportLocationId}")]
    [ProducesResponseType(200, Type = typeof(SuccessWithPayload<IEnumerable<VantageJobInput>>))]
    public async Task<Result> GetJobInputs(string exportLocationId)
    {
        var locations = _exportLocationsSettingsManager.GetExportLocations();
        if (locations is null || !locations.Any())
        {
            return new Failure("no export locations");
        }

        // The match is on the exact string form of Id, so it is case- and format-sensitive; the
        // first matching location wins.
        var location = locations.FirstOrDefault(l => l.Id.ToString() == exportLocationId);
        if (location is null)
        {
            return new Failure($"export location {exportLocationId} not found");
        }

        if (!location.IsVantageWorkflow)
        {
            return new Failure($"export location {exportLocationId} not a Vantage workflow");
        }
        if (string.IsNullOrEmpty(location.Host))
        {
            return new Failure($"export location {exportLocationId} host not set");
        }

        // Plain HTTP is used, and Port is inserted as is, so an unset port still yields a URL.
        var target = $"http://{location.Host}:{location.Port}/rest/Workflows/{location.WorkflowId}/JobInputs";
        try
        {
            // GetStringAsync throws on a non-success status code, and that exception reaches the
            // catch below.
            var payload = await _client.GetStringAsync(target);

            var inputs = GetInputs(payload);

            return new SuccessWithPayload<IEnumerable<VantageJobInput>>(inputs);
        }
        catch (Exception ex)
        {
            // Errors are written to stderr, and the caller receives only the exception message.
            Console.Error.WriteLine(ex.Message + " " + ex.StackTrace);
            return new Failure(ex.Message);
        }
    }

    /// <summary>
    /// Inputs are appended in a fixed order: media, attachments, variables, then labels. A section
    /// that is absent is skipped, and a missing or malformed Identifier string makes new Guid
    /// throw, which aborts the whole mapping.
    /// </summary>
    private IEnumerable<VantageJobInput> GetInputs(string payload)
    {
        dynamic obj = JsonConvert.DeserializeObject(payload);
        if (obj is null)
        {
            throw new Exception("no response");
        }

        var jobInputs = new List<VantageJobInput>();
        // Media and attachment inputs are always marked Required, and their TypeCode is fixed
        // rather than read from the payload.
        if (obj.Medias != null)
        {
            foreach (var media in obj.Medias)
            {
                var input = new VantageJobInput()
                {
                    Identifier = new Guid((string)media.Identifier),
                    Description = (string)media.Description,
                    Name = (string)media.Name,
                    Required = true,
                    TypeCode = "Media"
                };
                jobInputs.Add(input);
            }
        }

        if (obj.Attachments != null)
        {
            foreach (var attachment in obj.Attachments)
            {
                var input = new VantageJobInput()
                {
                    Identifier = new Guid((string)attachment.Identifier),
                    Description = (string)attachment.Description,
                    Name = (string)attachment.Name,
                    Required = true,
                    TypeCode = "Attachment"
                };
                jobInputs.Add(input);
            }
        }

        // Variables take their TypeCode from the payload and are left not Required.
        if (obj.Variables != null)
        {
            foreach (var param in obj.Variables)
            {
                var input = new VantageJobInput()
                {
                    Identifier = new Guid((string)param.Identifier),
                    DefaultValue = ConvertDefaultValue(param),
                    Description = (string)param.Description,
                    Name = (string)param.Name,
                    TypeCode = (string)param.TypeCode
                };
                jobInputs.Add(input);
            }
        }
        
        if (obj.Labels != null)
        {
            // Labels are bound wholesale to VantageJobLabel, and each label is added as its base
            // type.
            var jobLabels = (VantageJobLabel[])obj.Labels.ToObject<VantageJobLabel[]>();
            jobInputs.AddRange(jobLabels);
        }
        
        return jobInputs;
    }

    /// <summary>
    /// Returns a parsed default for known numeric and boolean type codes. For any other type code,
    /// or when parsing throws, it falls back to the raw JSON value. For example, TypeCode "Int32"
    /// with "42" gives the long 42, while "abc" gives back the string "abc".
    /// </summary>
    private object ConvertDefaultValue(dynamic value)
    {
        dynamic defVal;
        try
        {
            switch ((string)value.TypeCode)
            {
                case "Double":
                case "Float":
                    defVal = value.DefaultValue == null ? null : double.Parse((string)value.DefaultValue.Value);
                    return defVal;
                
                case "Int32":
                case "Short":
                case "Byte":
                case "Long":
                case "Int":
                    // Every integer type code is widened to Int64, regardless of its declared
                    // size.
                    defVal = value.DefaultValue == null ? null : Int64.Parse((string)value.DefaultValue.Value);
                    return defVal;
                
                case "Boolean":
                    // A missing default yields false here rather than null, and only the exact
                    // text "True" counts as true.
                    defVal = (string)value.DefaultValue?.Value == "True";
                    return defVal;
                
                default:
                    break;
            }
        }
        catch (Exception)
        {
        }
        defVal = value.DefaultValue;
        if (defVal == null)
        {
            return null;
        }

        // Value unwraps the JSON token to its underlying CLR value.
        return defVal.Value;
    }

    public class VantageJobInput
    {
        public string Name { get; set; } = default!;
        public string Description { get; set; } = default!;
        public virtual string TypeCode { get; init; } = default!;
        public bool Required { get; set; }
        public Guid Identifier { get; set; }
        public object DefaultValue { get; set; }
        public object Value { get; set; }
        public VantageJobParam[] Params { get; set; }
    }

    public class VantageJobLabel : VantageJobInput
    {
        /// <summary>
        /// Labels default to the "Label" type code, because the payload's label entries are not
        /// otherwise tagged.
        /// </summary>
        public override string TypeCode { get; init; } = "Label";
    }

    public class VantageJobParam : VantageJobInput
    {
        public string Category { get; set; }
        public string Increment { get; set; }
        public string Minimum { get; set; }
        public string Maximum { get; set; }
        public string[] Options { get; set; }
    }

    /// <summary>
    /// A single HttpClient is shared by all requests and controller instances.
    /// </summary>
    private static readonly HttpClient _client = new HttpClient();
}
