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
using ObneVia.Licensing;

var port = args.Length > 0 ? int.Parse(args[0]) : 5089;

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Stand-in licence server (refuses everything) on http://127.0.0.1:{port}/ - Ctrl+C to stop.");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, error) = Answer(context.Request);
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> {status} {error.Code}");

    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await JsonSerializer.SerializeAsync(context.Response.OutputStream, error, LicenseApi.Json);
    context.Response.Close();
}

(int Status, LicenseError Error) Answer(HttpListenerRequest request)
{
    var path = request.Url?.AbsolutePath.TrimStart('/');
    if (path is not (LicenseApi.ActivatePath or LicenseApi.RefreshPath or LicenseApi.DeactivatePath))
    {
        return (404, new LicenseError(LicenseErrorCodes.InvalidRequest, "There is no such path on the licence server."));
    }

    // The three requests share these two fields; a key counts as well-formed when it is already canonical.
    DeactivationRequest? body;
    try
    {
        body = request.HttpMethod == "POST" ? JsonSerializer.Deserialize<DeactivationRequest>(request.InputStream, LicenseApi.Json) : null;
    }
    catch (JsonException)
    {
        body = null;
    }

    if (body is not { LicenseKey: { } key, MachineId.Length: > 0 } || LicenseKey.Normalize(key) != key)
    {
        return (400, new LicenseError(LicenseErrorCodes.InvalidRequest, "The request is missing a licence key or a machine id, or is malformed."));
    }

    return path == LicenseApi.ActivatePath
        ? (404, new LicenseError(LicenseErrorCodes.UnknownKey, "This licence key is not known to the licence server."))
        : (403, new LicenseError(LicenseErrorCodes.NotActivated, "This computer is not activated for this licence key."));
}
