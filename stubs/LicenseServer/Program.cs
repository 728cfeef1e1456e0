// STAND-IN, not the licence server. A stand-in for the ObneVia licence server, for trying the
// editor's licensing on this machine: it listens on the loopback only and answers the three paths
// of ObneVia.Licensing.LicenseApi as a server that has issued no keys. It always refuses:
//   a malformed body                     -> 400 invalid_request
//   a well-formed key on activate        -> 404 unknown_key
//   a well-formed refresh or deactivate  -> 403 not_activated
// It holds no signing key and issues no token. Start it with
//   dotnet run --project stubs/LicenseServer -- 5089
// and point the editor at it with licensing.json ({"server": "http://127.0.0.1:5089/"}) in the
// settings folder, or the OBNEVIA_LICENSE_SERVER environment variable.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

var port = args.Length > 0 ? int.Parse(args[0]) : 5089;
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var wellFormedKey = new Regex("^AVNT(-[0-9A-HJKMNP-TV-Z]{5}){4}$");

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Stand-in licence server (refuses everything) on http://127.0.0.1:{port}/ - Ctrl+C to stop.");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, code, message) = Answer(context.Request);
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> {status} {code}");

    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { code, message }, json);
    context.Response.Close();
}

(int Status, string Code, string Message) Answer(HttpListenerRequest request)
{
    var path = request.Url?.AbsolutePath.TrimStart('/');
    if (path is not ("api/v1/licenses/activate" or "api/v1/licenses/refresh" or "api/v1/licenses/deactivate"))
    {
        return (404, "invalid_request", "There is no such path on the licence server.");
    }

    Body? body;
    try
    {
        body = request.HttpMethod == "POST" ? JsonSerializer.Deserialize<Body>(request.InputStream, json) : null;
    }
    catch (JsonException)
    {
        body = null;
    }

    if (body is not { LicenseKey: { } key, MachineId.Length: > 0 } || !wellFormedKey.IsMatch(key))
    {
        return (400, "invalid_request", "The request is missing a licence key or a machine id, or is malformed.");
    }

    return path == "api/v1/licenses/activate"
        ? (404, "unknown_key", "This licence key is not known to the licence server.")
        : (403, "not_activated", "This computer is not activated for this licence key.");
}

/// <summary>The fields the three requests share.</summary>
internal sealed record Body(string? LicenseKey, string? MachineId);
