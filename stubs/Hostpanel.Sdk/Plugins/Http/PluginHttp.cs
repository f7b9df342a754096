// Stands in for the host program's SDK: the HTTP helper the host hands its plug-ins, and the
// transport through which the host gives them a client for one server.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Exceptions;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>Implemented by the host: a client for one provisioning server.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient(PanelServerConnection server);
}

public sealed class PluginHttp(TimeProvider time)
{
    /// <summary>Sends the request and reads its headers only; a cancelled <paramref name="ct"/> stays a cancellation.</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        using var limit = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, limit.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, $"{request.RequestUri} did not answer within {timeout}.");
        }
        catch (HttpRequestException ex)
        {
            throw new PluginHttpException(PluginHttpFault.Request, $"{request.RequestUri} could not be reached: {ex.Message}", ex);
        }
    }

    /// <summary>Throws when the response came from another scheme, host or port than the one asked (a redirect elsewhere).</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri requestUri)
    {
        var final = response.RequestMessage?.RequestUri ?? requestUri;
        if (Uri.Compare(final, requestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.Request, $"The request to {requestUri.Authority} was answered from {final.Authority}.");
        }
    }

    /// <summary>The body as bytes, at most <paramref name="maxBytes"/> of them.</summary>
    public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, long maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        using var limit = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, limit.Token);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
            using var body = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, linked.Token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.Stream, $"The reply is longer than {maxBytes} bytes.");
                }
                body.Write(buffer, 0, read);
            }
            return body.ToArray();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, $"The reply was not read within {timeout}.");
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException)
        {
            throw new PluginHttpException(PluginHttpFault.Stream, $"The reply could not be read: {ex.Message}", ex);
        }
    }
}
