/*
 * Sits in an HttpClient handler chain and passes each request on to the inner handler. It returns
 * that response unchanged, without reading or altering the request or the response.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Obratia.Stanza;

internal class LoggingHandler : DelegatingHandler
{
    public LoggingHandler(HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        return response;
    }
}
