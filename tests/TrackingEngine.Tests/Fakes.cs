/*
 * Test doubles and a rig that let the tracking tests run with no camera, microphone or network.
 * CameraHandler answers the camera client's HTTP requests from an in-memory preset list.
 * MicrophoneClient records control calls and lets a test push readings straight into whatever
 * callback the engine subscribed. The two device fakes sit at the socket layer, so the real
 * microphone clients still encode, send and parse messages. EngineRig writes a calibrated profile
 * into a TempFolder, points an in-memory configuration at it, and builds the camera client and
 * engine over these fakes; disposing the rig stops the engine before the folder is deleted.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalibrationApi;
using CameraAudioTrackingDtos;
using CameraController;
using MicrophoneController;
using MicrophoneController.Model;
using MicrophoneController.NetworkAdapters;
using MicrophoneController.SscMessages;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using TrackingEngineBizApi;
using Xunit;

namespace TrackingEngineTests
{
    /// <summary>
    /// A camera behind an HttpClient: lists its presets, moves between them and records requests.
    /// </summary>
    public class CameraHandler : HttpMessageHandler
    {
        /// <summary>
        /// Ids 2 and 3 are the ones EngineRig calibrates; id 1 is uncalibrated and is the preset
        /// the engine tests expect silence to return to.
        /// </summary>
        public List<CameraPreset> Presets { get; } = new() { new CameraPreset { Id = 1, Name = "Home" }, new CameraPreset { Id = 2, Name = "Desk" }, new CameraPreset { Id = 3, Name = "Door" } };
        /// <summary>
        /// Changes only when a move request names a known id; EngineRig.WaitForPreset polls it.
        /// </summary>
        public int CurrentPreset { get; set; } = 1;
        public List<string> Requests { get; } = new();
        /// <summary>
        /// When set, every request is still recorded and then throws this, which is how tests make
        /// the camera unreachable.
        /// </summary>
        public Exception? Failure { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Recording comes before the failure check, so failed requests also appear in
            // Requests.
            lock (Requests) Requests.Add($"{request.Method} {request.RequestUri}");
            if (Failure != null) throw Failure;
            // Routing looks only at the path; any path not matched below, such as /initialise,
            // gets an empty 200 response.
            var path = request.RequestUri!.AbsolutePath;
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            if (path == "/presets") response.Content = new StringContent(JsonConvert.SerializeObject(Presets));
            else if (path == "/presets/current") response.Content = new StringContent(CurrentPreset.ToString());
            else if (path.EndsWith("/move"))
            {
                // "/presets/3/move" splits into "", "presets", "3", "move", so index 2 holds the
                // id; a non-numeric id throws FormatException out of SendAsync.
                var id = int.Parse(path.Split('/')[2]);
                // An unknown id answers 404 and leaves CurrentPreset unchanged.
                if (Presets.Any(p => p.Id == id)) CurrentPreset = id;
                else response.StatusCode = HttpStatusCode.NotFound;
            }
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// A microphone whose beams the test hands to the subscriber itself.
    /// </summary>
    public class MicrophoneClient : IFenlanixMicrophoneControllerClient
    {
        /// <summary>
        /// The engine's callback; null before SubscribeToBeamPositions and again after
        /// UnsubscribeFromBeamPositions.
        /// </summary>
        public IMicrophoneControllerClient.ProcessBeamPosition? Processor { get; private set; }
        public int MinInterval { get; set; }
        public string IpAddress { get; set; }
        /// <summary>
        /// Setting this false makes TestIpAddress fail for every address, modelling an unreachable
        /// microphone.
        /// </summary>
        public bool Reachable { get; set; } = true;
        /// <summary>
        /// Holds "subscribe", "unsubscribe", "threshold X", "priority min-max" and "priority off"
        /// in call order.
        /// </summary>
        public List<string> Calls { get; } = new();

        /// <summary>
        /// Runs the subscriber synchronously on the caller's thread, so it may only be called after
        /// the engine has subscribed. A reading with no azimuth also gets no elevation, so a
        /// peak-only call looks like a bare level reading; the timestamp defaults to now.
        /// </summary>
        public Task Send(int? azimuth = null, int? peak = null, DateTime? at = null) =>
            Processor!(new TimedBeamWithPeak { Azimuth = azimuth, Elevation = azimuth == null ? null : 20, AudioPeak = peak, TimeStamp = at ?? DateTime.Now });

        public Beam GetBeamPosition() => throw new NotSupportedException();
        public void SubscribeToBeamPositions(IMicrophoneControllerClient.ProcessBeamPosition processor) { Processor = processor; Calls.Add("subscribe"); }
        public void UnsubscribeFromBeamPositions() { Processor = null; Calls.Add("unsubscribe"); }
        /// <summary>
        /// True only when Reachable and the address is non-empty.
        /// </summary>
        public bool TestIpAddress(string ipAddress) => Reachable && !string.IsNullOrEmpty(ipAddress);
        public void SetAudioThresholdLevel(AudioThresholdLevel audioThreshold) => Calls.Add($"threshold {audioThreshold}");
        public void SetAndActivatePriorityZone(int azimuthMin, int azimuthMax) => Calls.Add($"priority {azimuthMin}-{azimuthMax}");
        public void DeactivatePriorityZone() => Calls.Add("priority off");
        public void Dispose() { }
    }

    /// <summary>
    /// Hands out the one shared client for every model except Unknown, where null stands for "no
    /// microphone" and the engine reports NotConnected.
    /// </summary>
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
        /// <summary>
        /// A new uniquely named directory under the system temp folder, created as soon as the
        /// object is constructed.
        /// </summary>
        public string Path { get; } = Directory.CreateTempSubdirectory("tracker").FullName;

        /// <summary>
        /// Only builds the path; the file itself is not created.
        /// </summary>
        public string File(string name) => System.IO.Path.Combine(Path, name);

        public string WriteProfile(RoomProfile profile)
        {
            // The file is named after the profile, and writing again under the same name
            // overwrites it.
            var path = File(profile.Name + ".json");
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(profile));
            return path;
        }

        public RoomProfile ReadProfile(string path) => JsonConvert.DeserializeObject<RoomProfile>(System.IO.File.ReadAllText(path))!;

        /// <summary>
        /// Builds an in-memory configuration from key/value pairs; with no pairs it is empty.
        /// </summary>
        public static IConfiguration Config(params (string Key, string Value)[] settings) =>
            new ConfigurationBuilder().AddInMemoryCollection(settings.Select(s => new KeyValuePair<string, string?>(s.Key, s.Value))).Build();

        /// <summary>
        /// Recursive, so profiles and settings files the tests wrote are removed too.
        /// </summary>
        public void Dispose() => Directory.Delete(Path, true);
    }

    /// <summary>
    /// A Fenlanix microphone behind IUdpClient: answers a beam query with a beam, echoes every other
    /// request as its confirmation, and streams the datagrams the test queues, nothing when idle.
    /// </summary>
    public class FenlanixDevice : IUdpClientFactory
    {
        /// <summary>
        /// Every datagram sent by any client from this factory, decoded as text, in send order.
        /// </summary>
        public List<string> Received { get; } = new();
        /// <summary>
        /// Shared by all clients; ReceiveAsync blocks on it until Talk queues something, so an idle
        /// device delivers nothing.
        /// </summary>
        private readonly BlockingCollection<string> _stream = new();

        /// <summary>
        /// Queues the level before the position, so the subscriber sees a reading such as peak -20
        /// followed by azimuth 90.
        /// </summary>
        public void Talk(int azimuth, int peak)
        {
            _stream.Add($"{{\"m\":{{\"in1\":{{\"peak\":{peak}}}}}}}");
            _stream.Add($"{{\"m\":{{\"beam\":{{\"azimuth\":{azimuth},\"elevation\":20}}}}}}");
        }

        public IUdpClient CreateUdpClient() => new Client(this);

        private class Client : IUdpClient
        {
            private readonly FenlanixDevice _device;
            /// <summary>
            /// One reply per Send, taken in FIFO order by Receive; calling Receive with no prior
            /// Send throws because the queue is empty.
            /// </summary>
            private readonly Queue<string> _replies = new();
            public Client(FenlanixDevice device) => _device = device;

            public void Connect(string ipAddress, int port) { }

            public int Send(byte[] encodedMessage, int messageLength)
            {
                var message = Encoding.Default.GetString(encodedMessage);
                lock (_device.Received) _device.Received.Add(message);
                // Any message under the "m" root, such as a beam query, is answered with a fixed
                // beam at azimuth 90; everything else comes back unchanged as its own
                // confirmation.
                _replies.Enqueue(message.StartsWith("{\"m\"") ? "{\"m\":{\"beam\":{\"azimuth\":90,\"elevation\":20}}}" : message);
                return messageLength;
            }

            public byte[] Receive() => Encoding.Default.GetBytes(_replies.Dequeue());

            /// <summary>
            /// Take blocks a pool thread until a datagram is queued; the reply is reported as
            /// coming from loopback on the client's port.
            /// </summary>
            public Task<UdpReceiveResult> ReceiveAsync() => Task.Run(() => new UdpReceiveResult(
                Encoding.Default.GetBytes(_device._stream.Take()), new IPEndPoint(IPAddress.Loopback, FenlanixMicrophoneControllerClient.Port)));

            public void Dispose() { }
        }
    }

    /// <summary>
    /// A Shure microphone behind ITcpClient: answers the model query and hands over the frames the
    /// test queues until it is closed.
    /// </summary>
    public class ShureDevice : ITcpClientFactory, ITcpClient
    {
        public List<string> Received { get; } = new();
        /// <summary>
        /// Carries both the test's frames and the automatic model reply; Receive blocks on it.
        /// </summary>
        private readonly BlockingCollection<string> _frames = new();

        /// <summary>
        /// The whole string is delivered by one Receive; "closed" is reserved as the close marker.
        /// </summary>
        public void Send(string frames) => _frames.Add(frames);

        /// <summary>
        /// Returns itself, so every client created here shares one set of frames and one Received
        /// list.
        /// </summary>
        public ITcpClient CreateTcpClient() => this;
        public void Connect(string ipAddress, int port) { }
        public int Send(byte[] encodedMessage, int messageLength) => Send(encodedMessage);

        public int Send(byte[] encodedMessage)
        {
            var message = Encoding.ASCII.GetString(encodedMessage);
            Received.Add(message);
            // Only the exact model query gets a reply; every other command is recorded and
            // answered with nothing.
            if (message == "< GET MODEL >") _frames.Add("< REP MODEL {MXA920} >");
            return encodedMessage.Length;
        }

        public byte[] Receive()
        {
            var frames = _frames.Take();
            // The close marker becomes a ConnectionAborted SocketException; an empty string comes
            // back as an empty buffer.
            return frames == "closed" ? throw new SocketException((int)SocketError.ConnectionAborted) : Encoding.ASCII.GetBytes(frames);
        }

        /// <summary>
        /// Queues the marker, so a Receive that is already blocked wakes up and throws.
        /// </summary>
        public void Close() => _frames.Add("closed");
        public void Dispose() { }
    }

    /// <summary>
    /// The engine as Program.cs joins it, over a room profile in a temporary folder that calibrates
    /// presets 2 (80-100) and 3 (200-230, the priority preset), and a camera behind an HttpClient.
    /// </summary>
    public sealed class EngineRig : IDisposable
    {
        public TempFolder Folder { get; } = new();
        public CameraHandler Camera { get; } = new();
        public string ProfilePath { get; }
        public SelnevelPtzCameraClient CameraClient { get; }
        public TrackingEngine Engine { get; }

        public EngineRig(IMicrophoneControllerFactory microphoneFactory, Action<RoomProfile>? adjust = null)
        {
            // CameraDelay 0 turns the move window off. The silence threshold of -45 lies between
            // the test peaks: -20 counts as speech and -60 as silence.
            var profile = new RoomProfile
            {
                Name = "Room",
                MicrophoneModel = "FenlanixTeamConnectCeiling2",
                MicrophoneIpAddress = "127.0.0.1",
                CameraIpAddress = "127.0.0.1",
                CameraDelay = 0,
                AudioPeakSilenceThreshold = -45,
                SilenceDuration = 0,
                CalibrationData =
                {
                    new PresetZoneMapping { Id = 2, MinAzimuthBoundary = 80, MaxAzimuthBoundary = 100, AzimuthData = { 80, 100 } },
                    new PresetZoneMapping { Id = 3, MinAzimuthBoundary = 200, MaxAzimuthBoundary = 230, AzimuthData = { 200, 230 }, IsPriorityPreset = true }
                }
            };
            // Runs before the file is written, so a test can clear the calibration or change the
            // model.
            adjust?.Invoke(profile);
            ProfilePath = Folder.WriteProfile(profile);
            // The profile path is the only setting; the camera client and the profile loader both
            // read it.
            var config = TempFolder.Config(("PresetZoneMappingFilePath", ProfilePath));
            CameraClient = new SelnevelPtzCameraClient(new HttpClient(Camera), config);
            // Tests read TrackingEngineStatus right after this line, so construction alone already
            // reflects the profile and the devices.
            Engine = new TrackingEngine(CameraClient, microphoneFactory, new PresetZoneMappingFileLoader(config), new TrackingAlgorithm(), config);
        }

        /// <summary>
        /// Waits for the camera to reach the preset, for moves made on the subscription's thread.
        /// </summary>
        public void WaitForPreset(int preset)
        {
            // Polls at most 100 times at 50 ms, about five seconds, then asserts so that a timeout
            // reports the preset actually reached.
            for (var i = 0; i < 100 && Camera.CurrentPreset != preset; i++) Thread.Sleep(50);
            Assert.Equal(preset, Camera.CurrentPreset);
        }

        public void Dispose()
        {
            // The engine is disposed first, while its profile file still exists.
            Engine.Dispose();
            Folder.Dispose();
        }
    }
}
