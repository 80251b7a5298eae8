// Stand-in for the network PTZ camera (a device, not rebuilt). It speaks the camera's HTTP preset
// protocol on port 80 of a loopback address and prints every request it receives.
// Usage: dotnet run camera.cs -- <presets file> [address, default 127.0.0.1]
// The presets file holds one preset a line, "<id> <name>". It is read again on every request, so
// editing it adds or deletes presets while the stand-in runs. The camera starts at the first preset.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var presetsFile = args[0];
var address = args.Length > 1 ? args[1] : "127.0.0.1";
var listener = new HttpListener();
listener.Prefixes.Add($"http://{address}:80/");
listener.Start();
Console.WriteLine($"camera stand-in on http://{address}:80, presets from {presetsFile}");

int? current = null;
while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var presets = File.ReadAllLines(presetsFile)
        .Where(line => line.Trim() != "")
        .Select(line => line.Trim().Split(' ', 2))
        .Select(preset => (Id: int.Parse(preset[0]), Name: preset.Length > 1 ? preset[1] : ""))
        .ToList();
    current ??= presets.First().Id;

    var status = 200;
    var body = "";
    var move = Regex.Match(request.Url!.AbsolutePath, @"^/presets/(\d+)/move$");
    if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/presets")
        body = new JsonArray(presets.Select(p => (JsonNode)new JsonObject { ["Id"] = p.Id, ["Name"] = p.Name }).ToArray()).ToJsonString();
    else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/presets/current")
        body = current.ToString()!;
    else if (request.HttpMethod == "POST" && move.Success && presets.Any(p => p.Id == int.Parse(move.Groups[1].Value)))
        current = int.Parse(move.Groups[1].Value);
    else if (!(request.HttpMethod == "POST" && request.Url.AbsolutePath == "/initialise"))
        status = 404;

    Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status} {body} (camera at preset {current})");
    context.Response.StatusCode = status;
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
