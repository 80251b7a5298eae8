/*
 * Tests the engine end to end over the fakes, and TrackingAlgorithm on its own. Engine tests build
 * an EngineRig and drive it by calls or by device traffic, then check camera presets, status and
 * the commands the microphone received. Algorithm tests feed beams with fixed timestamps to check
 * readiness rules, azimuth-to-zone mapping with wraparound and overlaps, and how CameraMoveDelay
 * and the priority preset decide when the camera moves.
 */
using CameraAudioTrackingDtos;
using MicrophoneController;
using MicrophoneController.Model;
using MicrophoneController.NetworkAdapters;
using TrackingEngineBizApi;
using Xunit;

namespace TrackingEngineTests
{
    public class TrackingEngineTests
    {
        [Fact]
        public async Task FenlanixBeamsMoveTheCameraToTheirPresetAndSilenceSendsItHome()
        {
            var device = new FenlanixDevice();
            // Uses the real factory with the UDP device fake, so real SSC messages cross the fake
            // socket.
            using var rig = new EngineRig(new MicrophoneControllerFactory(new TcpClientFactory(), device, TempFolder.Config()));

            rig.Engine.Start();
            // Each step is a level then a beam: 90 lies in zone 2 (80-100), 215 in priority zone 3
            // (200-230), and a peak of -60 falls below the -45 threshold, which sends the camera
            // back to preset 1.
            device.Talk(90, -20);
            // Moves happen on the subscription thread, hence the polling wait.
            rig.WaitForPreset(2);
            device.Talk(215, -20);
            rig.WaitForPreset(3);
            device.Talk(215, -60);
            rig.WaitForPreset(1);
            device.Talk(90, -20);
            rig.WaitForPreset(2);
            // Runs Stop off the test thread so a hang fails after five seconds instead of blocking
            // the run.
            await Task.Run(rig.Engine.Stop).WaitAsync(TimeSpan.FromSeconds(5));

            // On start the priority zone is sent with zone 3's boundaries 200 and 230, active and
            // weighted.
            Assert.Contains("{\"audio\":{\"priority\":{\"zones\":[[10,25,200,230]],\"active\":[true],\"weights\":[2.3]}}}", device.Received);
            Assert.Contains("{\"audio\":{\"source_detection\":{\"threshold\":\"normal_room\"}}}", device.Received);
            // Stopping sends the subscription cancellation.
            Assert.Contains(device.Received, m => m.Contains("\"cancel\":true"));
        }

        [Fact]
        public void StatusFollowsTheDevicesAndTheCalibration()
        {
            var microphone = new MicrophoneClient();
            using (var rig = new EngineRig(new MicrophoneFactory(microphone)))
            {
                // The status is Inactive after construction, before Start.
                Assert.Equal(CameraTrackingStatus.Inactive, rig.Engine.TrackingEngineStatus);
                rig.Engine.Start();
                Assert.Equal(CameraTrackingStatus.Active, rig.Engine.TrackingEngineStatus);
                // Reloading the mapping is refused while tracking is active.
                Assert.Throws<TrackingEngineException>(() => rig.Engine.ReloadMappingFileAndUpdateStatus());
                rig.Engine.Stop();
                Assert.Equal(CameraTrackingStatus.Inactive, rig.Engine.TrackingEngineStatus);

                // A camera failure makes Start throw with ConnectionError and leaves the status
                // NotConnected.
                rig.Camera.Failure = new HttpRequestException("connection refused");
                var error = Assert.Throws<TrackingEngineException>(() => rig.Engine.Start());
                Assert.Equal(TrackingEngineStatusCode.ConnectionError, error.StatusCode);
                Assert.Equal(CameraTrackingStatus.NotConnected, rig.Engine.TrackingEngineStatus);
            }

            // With no calibration the status is NotCalibrated from construction on, and Start is
            // refused without changing it.
            using (var uncalibrated = new EngineRig(new MicrophoneFactory(microphone), p => p.CalibrationData.Clear()))
            {
                Assert.Equal(CameraTrackingStatus.NotCalibrated, uncalibrated.Engine.TrackingEngineStatus);
                Assert.Throws<TrackingEngineException>(() => uncalibrated.Engine.Start());
                Assert.Equal(CameraTrackingStatus.NotCalibrated, uncalibrated.Engine.TrackingEngineStatus);
            }

            // The factory returns null for Unknown, which the engine reports as NotConnected.
            using (var unknown = new EngineRig(new MicrophoneFactory(microphone), p => p.MicrophoneModel = "Unknown"))
            {
                Assert.Equal(CameraTrackingStatus.NotConnected, unknown.Engine.TrackingEngineStatus);
            }

            // The microphone fake is shared across the rigs, so it is made unreachable only for
            // the last one.
            microphone.Reachable = false;
            using var unreachable = new EngineRig(new MicrophoneFactory(microphone));
            Assert.Equal(CameraTrackingStatus.NotConnected, unreachable.Engine.TrackingEngineStatus);
        }

        [Fact]
        public void SettingsAreCheckedAndReachTheMicrophone()
        {
            var microphone = new MicrophoneClient();
            using var rig = new EngineRig(new MicrophoneFactory(microphone));

            rig.Engine.PriorityPresetThreshold = PriorityPresetThresholdLevel.Max;
            // The audio threshold setter is forwarded to the microphone at once.
            rig.Engine.MicrophoneAudioThreshold = AudioThresholdLevel.Quiet;

            Assert.Equal(PriorityPresetThresholdLevel.Max, rig.Engine.PriorityPresetThreshold);
            Assert.Contains("threshold Quiet", microphone.Calls);
            // A delay above 5000 is rejected and the earlier value, 0, stays.
            Assert.Throws<ArgumentOutOfRangeException>(() => rig.Engine.CameraMoveDelay = 5001);
            Assert.Equal(0, rig.Engine.CameraMoveDelay);
        }
    }

    public class TrackingAlgorithmTests
    {
        /// <summary>
        /// A fixed base time keeps every sample timestamp exact.
        /// </summary>
        private static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0);

        /// <summary>
        /// AzimuthData holds just the two boundaries.
        /// </summary>
        private static PresetZoneMapping Zone(int id, int min, int max, bool priority = false) =>
            new() { Id = id, MinAzimuthBoundary = min, MaxAzimuthBoundary = max, AzimuthData = { min, max }, IsPriorityPreset = priority };

        private static TimedBeam Beam(int azimuth, double seconds) => new() { Azimuth = azimuth, Elevation = 20, TimeStamp = Start.AddSeconds(seconds) };

        private static TrackingAlgorithm Ready(params PresetZoneMapping[] zones)
        {
            // The thresholds are fixed here so that window outcomes do not depend on defaults.
            var algorithm = new TrackingAlgorithm { MainPresetThreshold = 75, PriorityPresetThreshold = 20 };
            algorithm.LoadPresetZoneMappings(zones.ToList());
            return algorithm;
        }

        [Fact]
        public void ReadyOnlyWithAValidZoneBesideHomeAndAtMostOnePriorityPreset()
        {
            // Not ready with no zones, with only the home preset, with an invalid -1 zone, with a
            // boundary above 360, or with two priority presets; home plus one valid priority zone
            // is ready.
            Assert.False(Ready().IsReady);
            Assert.False(Ready(Zone(1, 0, 40)).IsReady);
            Assert.False(Ready(Zone(1, 0, 40), Zone(2, -1, -1)).IsReady);
            Assert.False(Ready(Zone(2, 10, 400)).IsReady);
            Assert.False(Ready(Zone(2, 10, 40, true), Zone(3, 50, 90, true)).IsReady);
            Assert.True(Ready(Zone(1, 0, 40), Zone(2, 50, 90, true)).IsReady);
            // Deciding on a move before the algorithm is ready throws.
            Assert.Throws<TrackingEngineException>(() => Ready().ShouldMoveCameraToCurrentPreset(Beam(60, 0)));
        }

        [Fact]
        public void ZonesWrapPastNorthAndOverlapsGoToTheNearestCentre()
        {
            // Zone 2 wraps past 0 (310 to 60) and overlaps zone 3 between 40 and 60.
            var algorithm = Ready(Zone(2, 310, 60), Zone(3, 40, 120), Zone(4, 150, 200));

            Assert.Equal(2, algorithm.MapBeamPositionToPreset(Beam(350, 0)));
            Assert.Equal(2, algorithm.MapBeamPositionToPreset(Beam(10, 0)));
            // 42 lies in both zones; zone 2's centre is 5 (310 plus half of its 110 span, wrapped)
            // at distance 37, zone 3's centre is 80 at distance 38, so zone 2 wins.
            Assert.Equal(2, algorithm.MapBeamPositionToPreset(Beam(42, 0)));
            // 55 lies 50 from centre 5 and 25 from centre 80, so zone 3 wins.
            Assert.Equal(3, algorithm.MapBeamPositionToPreset(Beam(55, 0)));
            // An azimuth in no zone, one above 360, and a beam with only an azimuth set all throw.
            Assert.Throws<TrackingEngineException>(() => algorithm.MapBeamPositionToPreset(Beam(130, 0)));
            Assert.Throws<TrackingEngineException>(() => algorithm.MapBeamPositionToPreset(Beam(361, 0)));
            Assert.Throws<TrackingEngineException>(() => algorithm.MapBeamPositionToPreset(new TimedBeam { Azimuth = 10 }));
        }

        [Fact]
        public void TheWindowMovesOnlyOnceAPresetHoldsTheMainThresholdOfIt()
        {
            var algorithm = Ready(Zone(2, 10, 60), Zone(3, 100, 150));
            algorithm.CameraMoveDelay = 1000;
            algorithm.CurrentPreset = 2;

            // With a 1000 ms window, samples at 0 s and 0.5 s in zone 3 are not enough; the move
            // comes with the 0.9 s sample.
            Assert.False(algorithm.ShouldMoveCameraToCurrentPreset(Beam(120, 0)));
            Assert.False(algorithm.ShouldMoveCameraToCurrentPreset(Beam(120, 0.5)));
            Assert.True(algorithm.ShouldMoveCameraToCurrentPreset(Beam(120, 0.9)));
            Assert.Equal(3, algorithm.CurrentPreset);

            // Once the camera is at 3, alternating samples at 1.2, 1.5 and 2.0 s never let zone 2
            // dominate, so the camera stays.
            Assert.False(algorithm.ShouldMoveCameraToCurrentPreset(Beam(30, 1.2)));
            Assert.False(algorithm.ShouldMoveCameraToCurrentPreset(Beam(120, 1.5)));
            Assert.False(algorithm.ShouldMoveCameraToCurrentPreset(Beam(30, 2.0)));
            Assert.Equal(3, algorithm.CurrentPreset);
        }

        [Fact]
        public void ThePriorityPresetWinsWithItsOwnShareOfTheWindow()
        {
            var algorithm = Ready(Zone(2, 10, 60), Zone(3, 100, 150, true));
            algorithm.CameraMoveDelay = 1000;
            algorithm.CurrentPreset = 2;

            // A single priority sample at 0 s outweighs later zone 2 samples at 0.3 and 0.9 s, so
            // the camera moves to the priority preset.
            algorithm.ShouldMoveCameraToCurrentPreset(Beam(120, 0));
            algorithm.ShouldMoveCameraToCurrentPreset(Beam(30, 0.3));
            Assert.True(algorithm.ShouldMoveCameraToCurrentPreset(Beam(30, 0.9)));
            Assert.Equal(3, algorithm.PriorityPreset);
            Assert.Equal(3, algorithm.CurrentPreset);

            // Reloading the same zones without the priority flag makes the same sequence move
            // nothing.
            algorithm.LoadPresetZoneMappings(new List<PresetZoneMapping> { Zone(2, 10, 60), Zone(3, 100, 150) });
            algorithm.CurrentPreset = 2;
            algorithm.ShouldMoveCameraToCurrentPreset(Beam(120, 2));
            algorithm.ShouldMoveCameraToCurrentPreset(Beam(30, 2.3));
            Assert.False(algorithm.ShouldMoveCameraToCurrentPreset(Beam(30, 2.9)));
        }

        [Fact]
        public void ADisabledWindowMovesAtOnceAndKeepsNoSamplesForALaterWindow()
        {
            var algorithm = Ready(Zone(2, 10, 60), Zone(3, 100, 150));
            algorithm.CurrentPreset = 2;

            // With the window off, the first sample in another zone moves the camera at once, and
            // a second sample in the same zone reports no move.
            Assert.True(algorithm.ShouldMoveCameraToCurrentPreset(Beam(120, 0)));
            Assert.False(algorithm.ShouldMoveCameraToCurrentPreset(Beam(120, 0.5)));
            Assert.True(algorithm.ShouldMoveCameraToCurrentPreset(Beam(30, 0.9)));
            // Switching the window on afterwards leaves the camera at 2 on the next sample.
            algorithm.CameraMoveDelay = 1000;
            Assert.False(algorithm.ShouldMoveCameraToCurrentPreset(Beam(30, 1.0)));
            Assert.Equal(2, algorithm.CurrentPreset);
        }
    }
}
