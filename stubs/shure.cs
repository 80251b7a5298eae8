// Stand-in for the Shure MXA920 ceiling microphone (a device, not rebuilt). It answers the ASCII
// command strings on TCP port 2202 of a loopback address and prints every command it receives.
// Usage: dotnet run shure.cs -- <positions file> [address, default 127.0.0.1]
// The positions file holds one talker a line, "<x> <y> <z> <meter>": the talker position in the
// microphone's coordinates and the raw meter value (dB + 60). It is read again at each sample, so
// editing it moves the talker while the stand-in runs.
// Once the talker position rate is set above 0, every that many milliseconds the next line is sent
// as a TALKER_POSITION sample, and as a meter sample while the meter rate is above 0; rate 0 stops
// the samples.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

var positionsFile = args[0];
var address = args.Length > 1 ? args[1] : "127.0.0.1";
var listener = new TcpListener(IPAddress.Parse(address), 2202);
listener.Start();
var positionIndex = 0;
Console.WriteLine($"Shure stand-in on tcp://{address}:2202, positions from {positionsFile}");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Serve(client);
}

async Task Serve(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var rates = new Dictionary<string, int> { ["TALKER_POSITION_RATE"] = 0, ["METER_RATE"] = 0 };
    var samples = Task.CompletedTask;
    var buffer = new byte[1024];
    var pending = "";
    Console.WriteLine($"{client.Client.RemoteEndPoint} connected");
    try
    {
        int count;
        while ((count = await stream.ReadAsync(buffer)) > 0)
        {
            pending += Encoding.ASCII.GetString(buffer, 0, count);
            foreach (Match command in Regex.Matches(pending, "<[^>]*>"))
            {
                Console.WriteLine($"{client.Client.RemoteEndPoint} sent {command.Value}");
                var rate = Regex.Match(command.Value, @"^< SET (\w+) (\d+) >$");
                if (command.Value == "< GET MODEL >")
                {
                    await Write(stream, "< REP MODEL {MXA920} >");
                }
                else if (rate.Success && rates.ContainsKey(rate.Groups[1].Value))
                {
                    rates[rate.Groups[1].Value] = int.Parse(rate.Groups[2].Value);
                    await Write(stream, $"< REP {rate.Groups[1].Value} {rate.Groups[2].Value} >");
                    if (samples.IsCompleted && rates["TALKER_POSITION_RATE"] > 0) samples = Samples(stream, rates);
                }
            }
            pending = pending.Substring(pending.LastIndexOf('>') + 1);
        }
    }
    catch (IOException)
    {
    }
    rates["TALKER_POSITION_RATE"] = 0;
    Console.WriteLine("connection closed");
}

async Task Samples(NetworkStream stream, Dictionary<string, int> rates)
{
    while (rates["TALKER_POSITION_RATE"] > 0)
    {
        var lines = File.ReadAllLines(positionsFile).Where(line => line.Trim() != "").ToList();
        var talker = lines[positionIndex++ % lines.Count].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        await Write(stream, $"< SAMPLE TALKER_POSITION 1 1 {talker[0]} {talker[1]} {talker[2]} 0 >");
        if (rates["METER_RATE"] > 0) await Write(stream, $"< SAMPLE {talker[3]} >");
        await Task.Delay(rates["TALKER_POSITION_RATE"]);
    }
}

static Task Write(NetworkStream stream, string message) => stream.WriteAsync(Encoding.ASCII.GetBytes(message)).AsTask();
