/*
 * Exercises calibration against a temporary room profile whose file holds one calibrated mapping,
 * preset 3 from 200 to 250. Each test builds a Calibration over a real
 * PresetZoneMappingFileLoader, a microphone factory given the test's MicrophoneClient and a
 * SelnevelPtzCameraClient whose HttpClient is served by CameraHandler, then loads the mappings.
 * Assertions check both the in-memory list and what Stored reads back from the file, so a change
 * that reaches only one of them shows up. The calculator and loader tests build their own mappings
 * or profile files.
 */
using CalibrationApi;
using CameraAudioTrackingDtos;
using CameraController;
using Xunit;

namespace TrackingEngineTests
{
    public class CalibrationTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts from a freshly written
        /// profile and folder.
        /// </summary>
        private readonly TempFolder _folder = new();
        private readonly MicrophoneClient _microphone = new();
        private readonly CameraHandler _camera = new();
        private readonly string _profilePath;
        private readonly Calibration _calibration;

        public CalibrationTests()
        {
            // Preset 3 is already calibrated so tests can check that work on preset 2 leaves it
            // intact and that clearing or deleting reaches it.
            _profilePath = _folder.WriteProfile(new RoomProfile
            {
                Name = "Room",
                MicrophoneModel = "FenlanixTeamConnectCeiling2",
                MicrophoneIpAddress = "127.0.0.1",
                CameraIpAddress = "127.0.0.1",
                CalibrationData = { new PresetZoneMapping { Id = 3, MinAzimuthBoundary = 200, MaxAzimuthBoundary = 250, AzimuthData = { 200, 250 } } }
            });
            // Calibration, the loader and the camera client all read this one configuration, so
            // they share the same profile path and camera address.
            var config = TempFolder.Config(("PresetZoneMappingFilePath", _profilePath), ("CameraIpAddress", "127.0.0.1"));
            _calibration = new Calibration(new PresetZoneMappingFileLoader(config), new MicrophoneFactory(_microphone),
                new SelnevelPtzCameraClient(new HttpClient(_camera), config), config)
            {
                // Must be set before Start, which asks the factory for a client of this type.
                MicrophoneType = MicrophoneTypeModel.FenlanixTeamConnectCeiling2
            };
            // Calibration starts with an empty list, so preset 3 is in memory only after this
            // load.
            _calibration.LoadCalibrationDataFromMappingFile();
        }

        public void Dispose() => _folder.Dispose();

        /// <summary>
        /// Reads the file rather than Calibration's memory, so it shows only what has been written;
        /// null when the preset has no mapping.
        /// </summary>
        private PresetZoneMapping Stored(int preset) => _folder.ReadProfile(_profilePath).CalibrationData.SingleOrDefault(m => m.Id == preset);

        [Fact]
        public async Task StartAndStopFillThePresetBoundariesFromTheAzimuthsAndSaveKeepsThem()
        {
            // Preset 2 has no mapping yet, so Start adds one with -1 boundaries before
            // subscribing.
            _calibration.Start(2);
            await _microphone.Send(azimuth: 40);
            // The test expects this peak-only message to add no azimuth, so the stored data ends
            // with three values, not four.
            await _microphone.Send(peak: -20);
            await _microphone.Send(azimuth: 55);
            await _microphone.Send(azimuth: 47);
            // The latest azimuth is the last one received, 47, not the largest, 55.
            Assert.Equal(47, await _calibration.GetAzimuthAsync());
            _calibration.Stop();
            _calibration.SaveCalibrationData();

            // Start read the microphone address from the profile file.
            Assert.Equal("127.0.0.1", _microphone.IpAddress);
            Assert.Equal(new[] { "subscribe", "unsubscribe" }, _microphone.Calls);
            var preset = Stored(2);
            // Stop took the minimum and maximum of 40, 55 and 47, giving 40 and 55, while the data
            // keeps arrival order.
            Assert.Equal((40, 55), (preset.MinAzimuthBoundary, preset.MaxAzimuthBoundary));
            Assert.Equal(new[] { 40, 55, 47 }, preset.AzimuthData);
            // Calibrating and saving preset 2 leaves preset 3's stored boundaries as they were.
            Assert.Equal(250, Stored(3).MaxAzimuthBoundary);
        }

        [Fact]
        public async Task WithoutBeamsThereIsNoAzimuthAndTheBoundariesStayUnset()
        {
            _calibration.Start(2);
            // Start cleared the latest azimuth and no beam arrived, so there is nothing to return
            // and the status is NoAzimuthAvailable.
            var error = await Assert.ThrowsAsync<CalibrationException>(() => _calibration.GetAzimuthAsync());
            _calibration.Stop();

            Assert.Equal(CalibrationStatusCode.NoAzimuthAvailable, error.StatusCode);
            var preset = _calibration.GetCalibrationData().Single(m => m.Id == 2);
            // Stop with no collected azimuths leaves the -1 boundaries Start gave the new mapping.
            Assert.Equal((-1, -1), (preset.MinAzimuthBoundary, preset.MaxAzimuthBoundary));

            _calibration.MicrophoneType = MicrophoneTypeModel.Unknown;
            // Start throws when the factory gives no client for the type; the test expects that
            // for Unknown.
            Assert.Throws<CalibrationException>(() => _calibration.Start(2));
        }

        [Fact]
        public void PriorityPresetIsKeptByALaterSaveUntilUnset()
        {
            // The flag goes to the file and the list is reloaded, so the following save of the
            // in-memory list keeps it instead of overwriting it.
            _calibration.SetPriorityPreset(3);
            _calibration.SaveCalibrationData();
            Assert.True(Stored(3).IsPriorityPreset);

            // Removing the flag also reloads, so the next save writes the mapping unflagged.
            _calibration.UnsetPriorityPreset();
            _calibration.SaveCalibrationData();
            Assert.False(Stored(3).IsPriorityPreset);
        }

        [Fact]
        public async Task ClearingAndDeletingMappingsForPresetsTheCameraLacks()
        {
            // Clearing keeps the mapping but resets it to -1 boundaries and no data; Single works
            // because preset 3 is the only mapping loaded.
            _calibration.ClearCalibration(3);
            var cleared = _calibration.GetCalibrationData().Single();
            Assert.Equal((-1, -1, 0), (cleared.MinAzimuthBoundary, cleared.MaxAzimuthBoundary, cleared.AzimuthData.Count));

            // The handler is expected to list only these presets, so removing 3 makes the camera
            // lack it.
            _camera.Presets.RemoveAll(p => p.Id == 3);
            // Both the in-memory list and the file lose preset 3, which the two following asserts
            // check separately.
            await _calibration.DeleteCalibrationDataForNonexistentPresets();

            Assert.Empty(_calibration.GetCalibrationData());
            Assert.Null(Stored(3));
        }
    }

    public class CalculatorTests
    {
        [Fact]
        public void PriorityZoneIsThePriorityPresetsAzimuthRange()
        {
            var mappings = new List<PresetZoneMapping>
            {
                new() { Id = 2, MinAzimuthBoundary = 10, MaxAzimuthBoundary = 60 },
                new() { Id = 3, MinAzimuthBoundary = 300, MaxAzimuthBoundary = 20, IsPriorityPreset = true }
            };

            // The range comes back as stored, 300 then 20, even though the minimum exceeds the
            // maximum; the calculator does not reorder it.
            Assert.Equal((300, 20), Calculator.CalculatePriorityZone(mappings));
        }

        [Fact]
        public void NoPriorityZoneWithoutACalibratedPriorityPreset()
        {
            // A flagged preset with -1 boundaries counts as no zone, the same as having no flagged
            // preset at all.
            var uncalibrated = new List<PresetZoneMapping> { new() { Id = 2, MinAzimuthBoundary = -1, MaxAzimuthBoundary = -1, IsPriorityPreset = true } };
            var withoutPriority = new List<PresetZoneMapping> { new() { Id = 2, MinAzimuthBoundary = 10, MaxAzimuthBoundary = 60 } };

            Assert.Equal(CalibrationStatusCode.NoAzimuthAvailable, Assert.Throws<CalibrationException>(() => Calculator.CalculatePriorityZone(uncalibrated)).StatusCode);
            Assert.Throws<CalibrationException>(() => Calculator.CalculatePriorityZone(withoutPriority));
        }
    }

    public class PresetZoneMappingFileLoaderTests
    {
        [Fact]
        public void TwoPriorityPresetsAreRefusedUntilThePriorityPresetIsSetOrRemovedAndSavingNeedsAProfile()
        {
            using var folder = new TempFolder();
            string TwoPriorityPresets() => folder.WriteProfile(new RoomProfile
            {
                Name = "Room",
                CalibrationData = { new() { Id = 2, IsPriorityPreset = true }, new() { Id = 3, IsPriorityPreset = true } }
            });
            var loader = new PresetZoneMappingFileLoader(TwoPriorityPresets());
            var missing = new PresetZoneMappingFileLoader(folder.File("missing.json"));

            // The test expects Load to return nothing while the file flags two priority presets.
            Assert.Empty(loader.Load());
            // Updating is expected to leave only preset 3 flagged, after which the file loads
            // normally again.
            loader.UpdatePriorityPreset(3);
            Assert.Equal(new[] { (2, false), (3, true) }, loader.Load().Select(m => (m.Id, m.IsPriorityPreset)));
            // Rewrites the two-flag file so removal is tested from the same refused state.
            TwoPriorityPresets();
            loader.RemovePriorityPreset();
            Assert.Equal(new[] { (2, false), (3, false) }, loader.Load().Select(m => (m.Id, m.IsPriorityPreset)));

            // Saving to a profile file that does not exist is expected to throw and create no
            // file.
            Assert.Throws<CalibrationException>(() => missing.Save(new List<PresetZoneMapping>()));
            Assert.False(File.Exists(folder.File("missing.json")));
        }

        [Fact]
        public void UpdatingThePriorityPresetMovesTheFlagAndKeepsTheProfile()
        {
            using var folder = new TempFolder();
            var path = folder.WriteProfile(new RoomProfile { Name = "Room", CameraSpeed = 60, CalibrationData = { new() { Id = 2, MinAzimuthBoundary = 80, MaxAzimuthBoundary = 100, IsPriorityPreset = true } } });
            var loader = new PresetZoneMappingFileLoader(path);

            // Preset 5 has no mapping, so the update is expected to add one flagged with -1
            // boundaries and unflag preset 2 while keeping its 80 boundary.
            loader.UpdatePriorityPreset(5);
            var moved = loader.Load();
            Assert.Equal(new[] { (2, false, 80), (5, true, -1) }, moved.Select(m => (m.Id, m.IsPriorityPreset, m.MinAzimuthBoundary)));
            // Profile fields outside the mappings, such as CameraSpeed 60, are expected to survive
            // the update.
            Assert.Equal(60, folder.ReadProfile(path).CameraSpeed);

            loader.RemovePriorityPreset();
            Assert.DoesNotContain(loader.Load(), m => m.IsPriorityPreset);
        }
    }
}
