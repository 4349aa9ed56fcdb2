// Stands in for the Avid Interplay Web Services Assets endpoint: SOAP SaveUMIDLocators at /services/Assets, keeping the locators.
using System.Collections.Concurrent;
using System.Xml.Linq;

namespace InterplayStandIn;

/// <summary>
/// The user (--UserName, --Password) and the workgroup (--Workgroup) come from configuration. SaveUMIDLocators from that
/// user on an asset "interplay://{workgroup}?mobid={mob id}" keeps its locators (GET /services/Assets/locators?uri=... lists
/// them); other credentials or workgroups get an Errors reply, other operations a SOAP fault.
/// </summary>
public static class Program
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Types = "http://avid.com/interplay/ws/assets/types";

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var config = app.Configuration;
        var locators = new ConcurrentDictionary<string, List<Dictionary<string, string>>>();

        app.MapPost("/services/Assets", async (HttpRequest request) =>
        {
            var envelope = await XDocument.LoadAsync(request.Body, LoadOptions.None, default);
            var credentials = envelope.Root?.Element(Soap + "Header")?.Element(Types + "UserCredentials");
            var operation = envelope.Root?.Element(Soap + "Body")?.Elements().FirstOrDefault();
            // Only SaveUMIDLocators is answered here, while the Assets service of Interplay Web
            // Services also offers other operations, such as Search and GetAttributes; this stub
            // answers those with a SOAP fault.
            if (operation?.Name != Types + "SaveUMIDLocators")
                return Reply(new XElement(Soap + "Fault", new XElement("faultcode", "s:Client"),
                    new XElement("faultstring", $"operation {operation?.Name.LocalName} is not served")), 500);

            var uri = (string?)operation.Element(Types + "InterplayURI") ?? "";
            string? error = null;
            if ((string?)credentials?.Element(Types + "Username") != config["UserName"] || (string?)credentials?.Element(Types + "Password") != config["Password"])
                error = "Authentication failed|Invalid user name or password";
            else if (!uri.StartsWith($"interplay://{config["Workgroup"]}?mobid=") || uri.EndsWith("mobid="))
                error = "Invalid InterplayURI|" + uri;
            var response = new XElement(Types + "SaveUMIDLocatorsResponse");
            if (error != null)
            {
                var (message, details) = (error.Split('|')[0], error.Split('|')[1]);
                response.Add(new XElement(Types + "Errors", new XElement(Types + "Error",
                    new XElement(Types + "Message", message), new XElement(Types + "Details", details))));
            }
            else
            {
                var kept = locators.GetOrAdd(uri, _ => []);
                lock (kept)
                    kept.AddRange(operation.Element(Types + "Locators")?.Elements(Types + "Locator")
                        .Select(l => l.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value)) ?? []);
            }
            return Reply(response, 200);
        });

        app.MapGet("/services/Assets/locators", (string uri) =>
            Results.Json(locators.TryGetValue(uri, out var kept) ? kept : []));

        return app;
    }

    private static IResult Reply(XElement body, int status) =>
        Results.Text(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", body)).ToString(),
            "text/xml; charset=utf-8", statusCode: status);
}
