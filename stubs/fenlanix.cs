// Stand-in for the Fenlanix ceiling microphone (a device, not rebuilt). It answers SSC messages on
// UDP port 45 of a loopback address and prints every message it receives.
// Usage: dotnet run fenlanix.cs -- <readings file> [address, default 127.0.0.1]
// The readings file holds one talker reading a line, "<azimuth> <elevation> <peak>". It is read again
// at each reading, so editing it moves the talker while the stand-in runs.
// A beam query is answered with the current reading; audio messages (source detection, priority
// zone) and pings are echoed as their confirmation. A subscription is echoed as its confirmation,
// then every "min" milliseconds the next reading is sent to the subscriber, first its peak, then its
// beam, until the subscriber cancels.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

var readingsFile = args[0];
var address = args.Length > 1 ? args[1] : "127.0.0.1";
using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 45));
var subscriptions = new Dictionary<IPEndPoint, CancellationTokenSource>();
var readingIndex = 0;
var reading = Reading(0);
Console.WriteLine($"Fenlanix stand-in on udp://{address}:45, readings from {readingsFile}");

int[] Reading(int index)
{
    var lines = File.ReadAllLines(readingsFile).Where(line => line.Trim() != "").ToList();
    return lines[index % lines.Count].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
}

Task Send(IPEndPoint to, string message)
{
    var bytes = Encoding.UTF8.GetBytes(message);
    return udp.SendAsync(bytes, bytes.Length, to);
}

async Task Stream(IPEndPoint to, int interval, CancellationToken token)
{
    try
    {
        while (!token.IsCancellationRequested)
        {
            reading = Reading(readingIndex++);
            await Send(to, $"{{\"m\":{{\"in1\":{{\"peak\":{reading[2]}}}}}}}");
            await Send(to, $"{{\"m\":{{\"beam\":{{\"azimuth\":{reading[0]},\"elevation\":{reading[1]}}}}}}}");
            await Task.Delay(interval, token);
        }
    }
    catch (OperationCanceledException)
    {
    }
}

while (true)
{
    var received = await udp.ReceiveAsync();
    var text = Encoding.UTF8.GetString(received.Buffer);
    Console.WriteLine($"{received.RemoteEndPoint} sent {text}");
    var message = JsonNode.Parse(text)!;
    var options = message["osc"]?["state"]?["subscribe"]?[0]?["#"];

    if (message["m"]?["beam"] != null)
    {
        await Send(received.RemoteEndPoint, $"{{\"m\":{{\"beam\":{{\"azimuth\":{reading[0]},\"elevation\":{reading[1]}}}}}}}");
    }
    else if (options?["min"] != null)
    {
        await Send(received.RemoteEndPoint, text);
        var subscription = new CancellationTokenSource();
        subscriptions[received.RemoteEndPoint] = subscription;
        _ = Stream(received.RemoteEndPoint, (int)options["min"]!, subscription.Token);
        Console.WriteLine($"streaming readings to {received.RemoteEndPoint} every {options["min"]} ms");
    }
    else if (options?["cancel"] != null)
    {
        if (subscriptions.Remove(received.RemoteEndPoint, out var subscription)) subscription.Cancel();
        Console.WriteLine($"stopped streaming to {received.RemoteEndPoint}");
    }
    else
    {
        await Send(received.RemoteEndPoint, text);
    }
}
