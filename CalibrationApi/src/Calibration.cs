using CameraAudioTrackingDtos;
using CameraController;
using MicrophoneController;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using NLog;

namespace CalibrationApi
{
    /// <summary>
    /// Collects microphone azimuths for one camera preset at a time and keeps the preset zone
    /// mappings of the selected room profile in memory until they are saved.
    /// </summary>
    public class Calibration : ICalibration
    {
        private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly IPresetZoneMappingFileLoader _presetZoneMappingLoader;
        private readonly IMicrophoneControllerFactory _microphoneControllerFactory;
        private readonly ICameraControllerClient _cameraClient;
        private readonly IConfiguration _configuration;

        private List<PresetZoneMapping> _calibrationData = new List<PresetZoneMapping>();
        private IMicrophoneControllerClient _microphoneClient;
        private PresetZoneMapping _presetInCalibration;
        private int? _latestAzimuth;

        public MicrophoneTypeModel MicrophoneType { get; set; }

        public Calibration(IPresetZoneMappingFileLoader presetZoneMappingLoader,
            IMicrophoneControllerFactory microphoneControllerFactory,
            ICameraControllerClient cameraClient,
            IConfiguration config)
        {
            _presetZoneMappingLoader = presetZoneMappingLoader;
            _microphoneControllerFactory = microphoneControllerFactory;
            _cameraClient = cameraClient;
            _configuration = config;
        }

        /// <summary>
        /// The room profile file of the selected profile, which holds the calibration data.
        /// </summary>
        private string SelectedRoomProfilePath => _configuration["PresetZoneMappingFilePath"];

        /// <summary>
        /// Returns the latest azimuth received since calibration last started.
        /// </summary>
        public Task<int> GetAzimuthAsync()
        {
            if (_latestAzimuth is not int azimuth)
            {
                throw new CalibrationException("No azimuth has been received", CalibrationStatusCode.NoAzimuthAvailable);
            }

            return Task.FromResult(azimuth);
        }

        public List<PresetZoneMapping> GetCalibrationData()
        {
            return _calibrationData;
        }

        public void SaveCalibrationData()
        {
            _presetZoneMappingLoader.FilePath = SelectedRoomProfilePath;
            _presetZoneMappingLoader.Save(_calibrationData);
        }

        public void LoadCalibrationDataFromMappingFile()
        {
            _presetZoneMappingLoader.FilePath = SelectedRoomProfilePath;
            _calibrationData = _presetZoneMappingLoader.Load();
        }

        /// <summary>
        /// Every beam that carries an azimuth is added to the preset's azimuth data. A preset
        /// without a mapping gets one with -1 boundaries.
        /// </summary>
        public void Start(int preset)
        {
            _microphoneClient = _microphoneControllerFactory.CreateMicrophoneControllerClient(MicrophoneType)
                ?? throw new CalibrationException($"Microphone model {MicrophoneType} cannot be calibrated");

            using (var reader = new StreamReader(SelectedRoomProfilePath))
            {
                _microphoneClient.IpAddress = JsonConvert.DeserializeObject<RoomProfile>(reader.ReadToEnd()).MicrophoneIpAddress;
            }

            var mapping = _calibrationData.SingleOrDefault(p => p.Id == preset);
            if (mapping == null)
            {
                mapping = new PresetZoneMapping { Id = preset, MinAzimuthBoundary = -1, MaxAzimuthBoundary = -1 };
                _calibrationData.Add(mapping);
            }

            _presetInCalibration = mapping;
            _latestAzimuth = null;
            _microphoneClient.SubscribeToBeamPositions(beam =>
            {
                if (beam.Azimuth is int azimuth)
                {
                    mapping.AzimuthData.Add(azimuth);
                    _latestAzimuth = azimuth;
                }

                return Task.CompletedTask;
            });
            _logger.Info($"Calibration of preset {preset} has started");
        }

        /// <summary>
        /// The boundaries become the smallest and largest azimuth collected for the preset; with
        /// no azimuth they stay as they were.
        /// </summary>
        public void Stop()
        {
            _microphoneClient?.UnsubscribeFromBeamPositions();
            _microphoneClient?.Dispose();
            _microphoneClient = null;

            if (_presetInCalibration is { AzimuthData.Count: > 0 } mapping)
            {
                mapping.MinAzimuthBoundary = mapping.AzimuthData.Min();
                mapping.MaxAzimuthBoundary = mapping.AzimuthData.Max();
                _logger.Info($"Preset {mapping.Id} calibrated from {mapping.MinAzimuthBoundary} to {mapping.MaxAzimuthBoundary}");
            }

            _presetInCalibration = null;
        }

        public void ClearCalibration(int preset)
        {
            foreach (var mapping in _calibrationData.Where(p => p.Id == preset))
            {
                mapping.AzimuthData.Clear();
                mapping.MinAzimuthBoundary = -1;
                mapping.MaxAzimuthBoundary = -1;
            }
        }

        /// <summary>
        /// The flag is written to the file, then the mappings are read back so a later save keeps
        /// it.
        /// </summary>
        public void SetPriorityPreset(int preset)
        {
            _presetZoneMappingLoader.FilePath = SelectedRoomProfilePath;
            _presetZoneMappingLoader.UpdatePriorityPreset(preset);
            _calibrationData = _presetZoneMappingLoader.Load();
        }

        public void UnsetPriorityPreset()
        {
            _presetZoneMappingLoader.FilePath = SelectedRoomProfilePath;
            _presetZoneMappingLoader.RemovePriorityPreset();
            _calibrationData = _presetZoneMappingLoader.Load();
        }

        /// <summary>
        /// Mappings whose preset the camera no longer has are removed from the file and from
        /// memory.
        /// </summary>
        public async Task DeleteCalibrationDataForNonexistentPresets()
        {
            var cameraPresets = await _cameraClient.GetPresets();
            bool IsNonexistent(PresetZoneMapping mapping) => cameraPresets.All(c => c.Id != mapping.Id);

            _presetZoneMappingLoader.FilePath = SelectedRoomProfilePath;
            var storedMappings = _presetZoneMappingLoader.Load();
            storedMappings.RemoveAll(IsNonexistent);
            _presetZoneMappingLoader.Save(storedMappings);

            _calibrationData.RemoveAll(IsNonexistent);
        }
    }
}
