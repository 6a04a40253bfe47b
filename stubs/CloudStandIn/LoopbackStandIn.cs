// Stand-in base for the outside services the program talks to over HTTP (Google's and Microsoft's
// sign-in, Microsoft Graph, Google Drive and Google People). It answers on 127.0.0.1 only, on a
// free port; a run points the program's endpoint settings at BaseAddress.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PhotoOrganizerAI.CloudStandIn;

public abstract class LoopbackStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>For example "http://127.0.0.1:40123" (no trailing slash).</summary>
    public string BaseAddress { get; }

    protected LoopbackStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseAddress + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            _ = Task.Run(async () =>
            {
                try { await HandleAsync(context.Request, context.Response); }
                catch (Exception) { context.Response.StatusCode = 500; }
                finally { try { context.Response.Close(); } catch (Exception) { } }
            });
        }
    }

    protected abstract Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response);

    protected static async Task WriteAsync(HttpListenerResponse response, byte[] body, string contentType, int status = 200)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    protected static Task WriteJsonAsync(HttpListenerResponse response, object value, int status = 200) =>
        WriteAsync(response, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)), "application/json", status);

    protected static async Task<byte[]> ReadBodyAsync(HttpListenerRequest request)
    {
        using var buffer = new MemoryStream();
        await request.InputStream.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    /// <summary>The request path with escapes undone, e.g. "/v1.0/me/photo/$value".</summary>
    protected static string PathOf(HttpListenerRequest request) => Uri.UnescapeDataString(request.Url!.AbsolutePath);

    public void Dispose() => _listener.Close();
}
