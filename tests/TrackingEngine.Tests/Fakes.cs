using System.Net;
using CameraAudioTrackingDtos;
using MicrophoneController;
using MicrophoneController.Model;
using MicrophoneController.SscMessages;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace TrackingEngine.Tests
{
    /// <summary>
    /// A camera behind an HttpClient: lists its presets, moves between them and records requests.
    /// </summary>
    public class CameraHandler : HttpMessageHandler
    {
        public List<CameraPreset> Presets { get; } = new() { new CameraPreset { Id = 1, Name = "Home" }, new CameraPreset { Id = 2, Name = "Desk" }, new CameraPreset { Id = 3, Name = "Door" } };
        public int CurrentPreset { get; set; } = 1;
        public List<string> Requests { get; } = new();
        public Exception? Failure { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (Requests) Requests.Add($"{request.Method} {request.RequestUri}");
            if (Failure != null) throw Failure;
            var path = request.RequestUri!.AbsolutePath;
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            if (path == "/presets") response.Content = new StringContent(JsonConvert.SerializeObject(Presets));
            else if (path == "/presets/current") response.Content = new StringContent(CurrentPreset.ToString());
            else if (path.EndsWith("/move"))
            {
                var id = int.Parse(path.Split('/')[2]);
                if (Presets.Any(p => p.Id == id)) CurrentPreset = id;
                else response.StatusCode = HttpStatusCode.NotFound;
            }
            return Task.FromResult(response);
        }

        public List<string> Moves()
        {
            lock (Requests) return Requests.Where(r => r.Contains("/move")).ToList();
        }
    }

    /// <summary>
    /// A microphone whose beams the test hands to the subscriber itself.
    /// </summary>
    public class MicrophoneClient : IFenlanixMicrophoneControllerClient
    {
        public IMicrophoneControllerClient.ProcessBeamPosition? Processor { get; private set; }
        public int MinInterval { get; set; }
        public string IpAddress { get; set; }
        public bool Reachable { get; set; } = true;
        public List<string> Calls { get; } = new();

        public Task Send(int? azimuth = null, int? peak = null, DateTime? at = null) =>
            Processor!(new TimedBeamWithPeak { Azimuth = azimuth, Elevation = azimuth == null ? null : 20, AudioPeak = peak, TimeStamp = at ?? DateTime.Now });

        public Beam GetBeamPosition() => throw new NotSupportedException();
        public void SubscribeToBeamPositions(IMicrophoneControllerClient.ProcessBeamPosition processor) { Processor = processor; Calls.Add("subscribe"); }
        public void UnsubscribeFromBeamPositions() { Processor = null; Calls.Add("unsubscribe"); }
        public bool TestIpAddress(string ipAddress) => Reachable && !string.IsNullOrEmpty(ipAddress);
        public void SetAudioThresholdLevel(AudioThresholdLevel audioThreshold) => Calls.Add($"threshold {audioThreshold}");
        public void SetAndActivatePriorityZone(int azimuthMin, int azimuthMax) => Calls.Add($"priority {azimuthMin}-{azimuthMax}");
        public void DeactivatePriorityZone() => Calls.Add("priority off");
        public void Dispose() { }
    }

    public class MicrophoneFactory : IMicrophoneControllerFactory
    {
        private readonly IMicrophoneControllerClient _client;
        public MicrophoneFactory(IMicrophoneControllerClient client) => _client = client;
        public IMicrophoneControllerClient CreateMicrophoneControllerClient(MicrophoneTypeModel microphoneType) =>
            microphoneType == MicrophoneTypeModel.Unknown ? null : _client;
    }

    /// <summary>
    /// A temporary folder holding a settings file and room profiles, removed after the test.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("tracker").FullName;

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public string WriteProfile(RoomProfile profile)
        {
            var path = File(profile.Name + ".json");
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(profile));
            return path;
        }

        public RoomProfile ReadProfile(string path) => JsonConvert.DeserializeObject<RoomProfile>(System.IO.File.ReadAllText(path))!;

        public static IConfiguration Config(params (string Key, string Value)[] settings) =>
            new ConfigurationBuilder().AddInMemoryCollection(settings.Select(s => new KeyValuePair<string, string?>(s.Key, s.Value))).Build();

        public void Dispose() => Directory.Delete(Path, true);
    }
}
