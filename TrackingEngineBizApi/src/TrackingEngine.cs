/*
 * Drives automatic camera tracking from microphone beam data. A room-profile JSON file, and later
 * the SystemSetup setter, configure the camera client, the microphone client and the tuning
 * values. A preset-zone mapping file is loaded into the tracking algorithm, and Start subscribes a
 * beam callback that asks the algorithm whether the camera should move. TrackingEngineStatus moves
 * between Inactive, NotCalibrated, NotConnected and Active through the constructor,
 * ReloadMappingFileAndUpdateStatus, Start, Stop and DisconnectFromProfile. The callback shares the
 * beam position, the last audio peak and the silence flags with Start, which resets those flags.
 * Mapping reloads are refused while Active, so Stop must run first.
 */
using CameraAudioTrackingDtos;
using CalibrationApi;
using CameraController;
using MicrophoneController;
using MicrophoneController.Model;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using MicrophoneController.SscMessages;
using NLog;

namespace TrackingEngineBizApi
{
    public class TrackingEngine : ITrackingEngine
    {
        /// <summary>
        /// Preset the camera is sent to once silence has lasted SilencePeriod; the algorithm's
        /// CurrentPreset is set to it at the same moment.
        /// </summary>
        private const int HomePreset = 1;
        /// <summary>
        /// Maps each threshold level to the number handed to the tracking algorithm. The getter
        /// searches this table in reverse, so every value must stay unique. An algorithm value not
        /// listed here reads back as Max, the default key.
        /// </summary>
        private static readonly Dictionary<PriorityPresetThresholdLevel, int> _priorityPresetThresholdDictionary = new Dictionary<PriorityPresetThresholdLevel, int>
        {
            {PriorityPresetThresholdLevel.Low, 0},
            {PriorityPresetThresholdLevel.Mid, 20},
            {PriorityPresetThresholdLevel.Max, 40}
        };
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used both as the room-profile JSON path read by ReloadProfileSettings and as the mapping
        /// loader's path, so changing it retargets both. It only reaches the loader on the next
        /// SetMappingFilePathForPresetZoneMappingLoader call.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Running beam state filled in by the callback. A beam missing azimuth or elevation keeps
        /// the previous value for that field, so the algorithm sees the latest known value of each.
        /// </summary>
        private readonly TimedBeam _currentBeamPosition = new TimedBeam();

        /// <summary>
        /// Last audio peak received. Position-only beams are gated against it; it starts at 0, so
        /// with a threshold of 0 or more, positions that arrive before any peak are treated as
        /// silence.
        /// </summary>
        private int _previousAudioPeakValue;

        private readonly ICameraControllerClient _cameraClient;
        /// <summary>
        /// Rebuilt by CreateMicrophoneClient whenever the model changes. It can be null when the
        /// factory returns nothing for the Unknown model, and every use checks for that.
        /// </summary>
        private IMicrophoneControllerClient? _microphoneClient;
        private readonly IPresetZoneMappingFileLoader _presetZoneMappingLoader;
        private readonly ITrackingAlgorithm _trackingAlgorithm;

        /// <summary>
        /// Built once in the constructor and reused for every SubscribeToBeamPositions call made by
        /// Start.
        /// </summary>
        private IMicrophoneControllerClient.ProcessBeamPosition? _processor;
        private MicrophoneTypeModel _microphoneTypeModel;
        private AudioThresholdLevel _microphoneAudioThreshold;
        private string? _profileName;
        /// <summary>
        /// Stored as a TimeSpan but set and read in whole seconds through SilencePeriod.
        /// </summary>
        private TimeSpan _silencePeriod;
        /// <summary>
        /// Timestamp of the first beam in the current silent run; the run's length is measured from
        /// here.
        /// </summary>
        private DateTime _silenceStartTime;
        /// <summary>
        /// True while consecutive beams keep failing the audio gate. Any beam that passes the gate
        /// clears it, and Start clears it as well.
        /// </summary>
        private bool _isSilenceStarted;
        /// <summary>
        /// Stops repeated home moves within one silent run. It is cleared when a new run begins.
        /// </summary>
        private bool _isAtHomePreset;
        private readonly IMicrophoneControllerFactory _microphoneControllerFactory;
        private readonly IConfiguration _configuration;

        public Setup SystemSetup
        {
            get
            {
                // An empty address is reported when there is no microphone client.
                var micIp = "";
                // It is possible to not have a mic client
                // but still want to retrieve the system setup
                if (_microphoneClient != null)
                    micIp = _microphoneClient.IpAddress;
                return new Setup
                {
                    MicrophoneType = _microphoneTypeModel,
                    CameraIpAddress = _cameraClient.IpAddress,
                    MicIpAddress = micIp,
                    ProfileName = _profileName
                };
            }

            // The profile file at FilePath is applied first, then the model and both IP addresses
            // from value overwrite it. If the file exists, its Name replaces value.ProfileName,
            // because the reload sets _profileName after it was assigned here.
            set
            {
                _profileName = value.ProfileName;
                // Setting up the file loader path
                SetMappingFilePathForPresetZoneMappingLoader();

                ReloadProfileSettings(FilePath);

                _microphoneTypeModel = value.MicrophoneType;
                // Creates a second client for value's model; the one the profile reload may just
                // have built is disposed here.
                CreateMicrophoneClient();

                _cameraClient.IpAddress = value.CameraIpAddress;
                if (_microphoneClient != null)
                    _microphoneClient.IpAddress = value.MicIpAddress;
            }
        }

        /// <summary>
        /// Disposes the current client, then asks the factory for one matching
        /// _microphoneTypeModel. A null result is accepted only for Unknown; any other model that
        /// yields null throws TrackingEngineException.
        /// </summary>
        private void CreateMicrophoneClient()
        {
            _microphoneClient?.Dispose();

            var strategy = _microphoneControllerFactory.CreateMicrophoneControllerClient(_microphoneTypeModel);

            if (strategy == null && _microphoneTypeModel != MicrophoneTypeModel.Unknown)
            {
                throw new TrackingEngineException("Unknown microphone model");
            }

            _microphoneClient = strategy;
        }

        public int CurrentPreset
        {
            get => _trackingAlgorithm.CurrentPreset;
            set => _trackingAlgorithm.CurrentPreset = value;
        }

        /// <summary>
        /// The setter's indexer throws KeyNotFoundException for a level missing from the table, and
        /// the algorithm keeps its old value.
        /// </summary>
        public PriorityPresetThresholdLevel PriorityPresetThreshold
        {
            // Reverse lookup from the algorithm's numeric threshold, for example 20 reads back as
            // Mid.
            get => _priorityPresetThresholdDictionary.FirstOrDefault(t => t.Value == _trackingAlgorithm.PriorityPresetThreshold).Key;
            set
            {
                var thresholdValue = _priorityPresetThresholdDictionary[value];

                _trackingAlgorithm.PriorityPresetThreshold = thresholdValue;
                _logger.Info($"setting priority preset threshold to {value} with value {thresholdValue}");
            }
        }

        public int CameraMoveDelay
        {
            get => _trackingAlgorithm.CameraMoveDelay;
            set
            {
                // Bounds are inclusive: for example 0 and 5000 are stored, while 5001 or -1 throws
                // ArgumentOutOfRangeException and leaves the algorithm unchanged.
                _trackingAlgorithm.CameraMoveDelay =
                    value is >= ITrackingEngine.DelayMinimum and <= ITrackingEngine.DelayMaximum
                        ? value
                        : throw new ArgumentOutOfRangeException(
                            nameof(value),
                            $"Delay must be between " +
                            $"{ITrackingEngine.DelayMinimum} and " +
                            $"{ITrackingEngine.DelayMaximum} milliseconds");
            }
        }

        public int CameraMoveSpeed
        {
            get => _cameraClient.CameraSpeed;
            set => _cameraClient.CameraSpeed = value;
        }

        public AudioThresholdLevel MicrophoneAudioThreshold
        {
            get => _microphoneAudioThreshold;
            set
            {
                // If the client call throws, the error is logged and swallowed, and the stored
                // level keeps its previous value.
                try
                {
                    // Only the FenlanixTeamConnectCeiling2 client accepts a threshold level. For any other model the
                    // value is just stored locally.
                    if (_microphoneTypeModel == MicrophoneTypeModel.FenlanixTeamConnectCeiling2)
                    {
                        // No need to throw if microphone client is null.
                        if (_microphoneClient is IFenlanixMicrophoneControllerClient client)
                            client.SetAudioThresholdLevel(value);
                    }

                    _microphoneAudioThreshold = value;
                }
                catch (Exception)
                {
                    _logger.Error("Could not set microphone audio threshold");
                }
            }
        }

        public int MainPresetThreshold
        {
            get => _trackingAlgorithm.MainPresetThreshold;
            set
            {
                // Inclusive range: for example 50 and 100 are accepted, while 49 throws a
                // TrackingEngineException rather than an ArgumentOutOfRangeException.
                if (value < 50 ||
                    value > 100)
                {
                    throw new TrackingEngineException(
                        "MainPresetThreshold must be between 50 and 100 percent");
                }

                _trackingAlgorithm.MainPresetThreshold = value;
            }
        }

        public CameraTrackingStatus TrackingEngineStatus { get; set; }

        /// <summary>
        /// Audio peaks at or below this value count as silence in the beam callback; for example,
        /// with a threshold of 10, a peak of 10 is silent and 11 is not.
        /// </summary>
        public int AudioPeakSilenceThreshold { get; set; }

        public int SilencePeriod
        {
            // The getter truncates to whole seconds; for example, a setting of 30 gives a
            // 30-second TimeSpan and reads back as 30.
            get => (int)_silencePeriod.TotalSeconds;
            set => _silencePeriod = new TimeSpan(0, 0, 0, value);
        }

        /// <summary>
        /// Construction order matters: the profile must be read first because it may create the
        /// microphone client and set both IP addresses. The status check needs those clients, and
        /// the processor is built last, before any Start call can use it.
        /// </summary>
        public TrackingEngine(
            ICameraControllerClient cameraClient,
            IMicrophoneControllerFactory microphoneControllerFactory,
            IPresetZoneMappingFileLoader presetZoneMappingLoader,
            ITrackingAlgorithm trackingAlgorithm,
            IConfiguration config)
        {
            _microphoneControllerFactory = microphoneControllerFactory;
            _presetZoneMappingLoader = presetZoneMappingLoader;
            _cameraClient = cameraClient;
            _trackingAlgorithm = trackingAlgorithm;
            _configuration = config;

            // If the key is absent this is null, File.Exists returns false for it, and the profile
            // reload is skipped, leaving the defaults.
            FilePath = _configuration["PresetZoneMappingFilePath"];

            ReloadProfileSettings(FilePath);
            InitializeTrackingEngineStatus();

            _processor = ConstructProcessor();
        }

        /// <summary>
        /// Resets the status to Inactive, then demotes it to NotConnected if the camera fails its test,
        /// or if there is no microphone client or it is unreachable. The mapping reload below may
        /// then refine the status further.
        /// </summary>
        private void InitializeTrackingEngineStatus()
        {
            TrackingEngineStatus = CameraTrackingStatus.Inactive;

            var cameraStatus = _cameraClient.TestIpAddress(_cameraClient.IpAddress);
            var isMicOnline = false;

            if (_microphoneClient != null)
            {
                isMicOnline = _microphoneClient.TestIpAddress(_microphoneClient.IpAddress);
            }

            // Checks if camera and mic IP addresses are valid
            if (cameraStatus != CameraControllerStatusCode.CameraIpAddressReachable ||
                (!isMicOnline))
            {
                TrackingEngineStatus = CameraTrackingStatus.NotConnected;
            }

            // Mappings are loaded even when NotConnected was just set; the reload keeps that
            // status and only refines Inactive.
            ReloadMappingFileAndUpdateStatus();
        }


        /// <summary>
        /// Refused while tracking is Active, because the algorithm's mappings would change under
        /// live beam processing. NotConnected stays NotConnected. Inactive and NotCalibrated swap depending
        /// on whether the algorithm reports ready.
        /// </summary>
        public void ReloadMappingFileAndUpdateStatus()
        {
            if (TrackingEngineStatus == CameraTrackingStatus.Active)
            {
                throw new TrackingEngineException("Cannot reload mapping file while tracking is active");
            }

            SetMappingFilePathForPresetZoneMappingLoader();
            // The mappings go to the algorithm unfiltered here; only Start drops mappings whose Id
            // has no matching camera preset.
            var presetZoneMappings = _presetZoneMappingLoader.Load();

            _trackingAlgorithm.LoadPresetZoneMappings(presetZoneMappings);

            // Active cannot reach this switch because of the guard above, and any other status is
            // left as it is.
            switch (TrackingEngineStatus)
            {
                case CameraTrackingStatus.NotConnected:
                    return;
                case CameraTrackingStatus.NotCalibrated:
                    if (_trackingAlgorithm.IsReady)
                    {
                        TrackingEngineStatus = CameraTrackingStatus.Inactive;
                    }
                    break;
                case CameraTrackingStatus.Inactive:
                    if (!_trackingAlgorithm.IsReady)
                    {
                        TrackingEngineStatus = CameraTrackingStatus.NotCalibrated;
                    }
                    break;
            }
        }

        /// <summary>
        /// Starts camera-auto tracking.
        /// No-op if the CameraTrackingStatus is Active.
        /// </summary>
        public void Start()
        {
            if (TrackingEngineStatus == CameraTrackingStatus.Active)
            {
                return;
            }

            // The camera is checked before the microphone. An SSL mismatch gets its own message,
            // but either failure leaves the engine NotConnected and throws ConnectionError.
            var cameraStatus = _cameraClient.TestIpAddress(_cameraClient.IpAddress);
            var hasValidIpAddress = cameraStatus == CameraControllerStatusCode.CameraIpAddressReachable;

            if (!hasValidIpAddress)
            {
                TrackingEngineStatus = CameraTrackingStatus.NotConnected;
                
                var cause = cameraStatus == CameraControllerStatusCode.CameraHasInvalidCertificate ? 
                    "Camera has an invalid SSL certificate" : "Camera IP Address is invalid";

                _logger.Warn("Tracking Engine cannot start: " + cause);
                
                throw new TrackingEngineException(cause, TrackingEngineStatusCode.ConnectionError);
            }

            // With no microphone client this check is skipped, and startup continues to the model
            // switch.
            if (_microphoneClient is not null && !_microphoneClient.TestIpAddress(_microphoneClient.IpAddress))
            {
                TrackingEngineStatus = CameraTrackingStatus.NotConnected;
                _logger.Warn("Tracking Engine cannot start: Microphone IP Address is invalid");
                throw new TrackingEngineException("Microphone IP Address is invalid",
                    TrackingEngineStatusCode.ConnectionError);
            }

            // Clears silence state left over from a previous session so old silence timing does
            // not send the camera home right away.
            _isSilenceStarted = false;
            _isAtHomePreset = false;

            // Blocks on the camera call; a failure here surfaces as an AggregateException and the
            // status is left unchanged.
            var presets = _cameraClient.GetPresets().Result;

            SetMappingFilePathForPresetZoneMappingLoader();
            var presetZoneMappings = _presetZoneMappingLoader.Load();

            // Copying the list to not modify
            // the presetZoneMapping content saved on disk.
            presetZoneMappings = UpdatePresetZoneMappings(presetZoneMappings, presets);

            // The algorithm gets only mappings whose Id matches a preset the camera reports.
            _trackingAlgorithm.LoadPresetZoneMappings(presetZoneMappings);

            // The model is checked only after the mappings are loaded, so an Unknown model still
            // replaces the algorithm's mappings before throwing.
            switch (_microphoneTypeModel)
            {
                case MicrophoneTypeModel.Unknown:
                    TrackingEngineStatus = CameraTrackingStatus.NotConnected;
                    throw new TrackingEngineException($"Microphone model has not been selected");
                case MicrophoneTypeModel.ShureMXA920:
                    StartShureMicrophoneTracking(presetZoneMappings);
                    break;
                case MicrophoneTypeModel.FenlanixTeamConnectCeiling2:
                    StartFenlanixMicrophoneTracking(presetZoneMappings);
                    break;
                default:
                    TrackingEngineStatus = CameraTrackingStatus.NotConnected;
                    throw new TrackingEngineException($"Microphone model {_microphoneTypeModel} is not yet supported.");
            }
        }

        /// <summary>
        /// Configures the microphone's priority zone from the mappings before the readiness check.
        /// A CalibrationException turns the zone off; any other error is logged and startup
        /// continues.
        /// </summary>
        private void StartFenlanixMicrophoneTracking(List<PresetZoneMapping> presetZoneMappings)
        {
            try
            {
                var priorityZoneValues = Calculator.CalculatePriorityZone(presetZoneMappings);

                if (_microphoneClient is IFenlanixMicrophoneControllerClient client)
                    client.SetAndActivatePriorityZone(priorityZoneValues.minAzimuthValue, priorityZoneValues.maxAzimuthValue);
                _logger.Info(
                    $"Set microphone priority zone to {priorityZoneValues.minAzimuthValue} to {priorityZoneValues.maxAzimuthValue} for azimuth");
            }
            catch (CalibrationException)
            {
                (_microphoneClient as IFenlanixMicrophoneControllerClient)!.DeactivatePriorityZone();
                _logger.Warn("Deactivate microphone priority zone");
            }
            catch (Exception e)
            {
                _logger.Warn("Error when setting microphone priority zone: " + e.Message);
            }

            // This check runs after the zone setup, so a zone may already be active on the
            // microphone when this throws NotCalibrated.
            if (!_trackingAlgorithm.IsReady)
            {
                TrackingEngineStatus = CameraTrackingStatus.NotCalibrated;
                throw new TrackingEngineException("Tracking engine is not ready");
            }

            // Seeds the algorithm with the camera's actual preset so its first decision compares
            // against where the camera really is.
            var currentPreset = _cameraClient.GetCurrentPreset().Result;
            _trackingAlgorithm.CurrentPreset = currentPreset;

            try
            {
                // The status becomes Active only after subscribing succeeds. If the client is
                // null, the status becomes Active without a subscription.
                _microphoneClient?.SubscribeToBeamPositions(_processor!);
                TrackingEngineStatus = CameraTrackingStatus.Active;
                _logger.Info($"Camera tracking has started");
            }
            catch (SocketException e)
            {
                TrackingEngineStatus = CameraTrackingStatus.NotConnected;
                throw new TrackingEngineException(e.Message);
            }
            catch (InvalidOperationException e)
            {
                TrackingEngineStatus = CameraTrackingStatus.NotConnected;
                throw new TrackingEngineException(e.Message);
            }
        }

        /// <summary>
        /// Same flow as the Fenlanix path, but with no priority-zone setup.
        /// </summary>
        private void StartShureMicrophoneTracking(List<PresetZoneMapping> presetZoneMappings)
        {
            if (!_trackingAlgorithm.IsReady)
            {
                TrackingEngineStatus = CameraTrackingStatus.NotCalibrated;
                throw new TrackingEngineException("Tracking engine is not ready");
            }

            // Blocking call; a failure surfaces as an AggregateException without changing the
            // status.
            var currentPreset = _cameraClient.GetCurrentPreset().Result;
            _trackingAlgorithm.CurrentPreset = currentPreset;

            try
            {
                _microphoneClient?.SubscribeToBeamPositions(_processor!);
                TrackingEngineStatus = CameraTrackingStatus.Active;
                _logger.Info($"Camera tracking has started");
            }
            catch (SocketException e)
            {
                TrackingEngineStatus = CameraTrackingStatus.NotConnected;
                throw new TrackingEngineException(e.Message);
            }
            catch (InvalidOperationException e)
            {
                TrackingEngineStatus = CameraTrackingStatus.NotConnected;
                throw new TrackingEngineException(e.Message);
            }
        }

        /// <summary>
        /// return version of the TrackingEngine
        /// </summary>
        public string GetVersion()
        {
            // An assembly with no product version yields an empty string rather than null.
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion ?? string.Empty;
        }

        /// <summary>
        /// Called when the UI disconnects from the profile.
        /// Needed to resolve stale data about the system.
        /// </summary>
        public void DisconnectFromProfile()
        {
            // The status is set to NotConnected before the setup change. Clearing FilePath makes the
            // profile reload find no file and return, and the Unknown model allows a null
            // microphone client.
            TrackingEngineStatus = CameraTrackingStatus.NotConnected;
            FilePath = "";
            SystemSetup = new Setup
            {
                ProfileName = "",
                MicrophoneType = MicrophoneTypeModel.Unknown,
                MicIpAddress = "",
                CameraIpAddress = ""
            };
        }

        /// <summary>
        /// Returns null or empty input unchanged. Otherwise it builds a new list, in the same
        /// order, of the mappings whose Id equals some camera preset Id. For example, mappings 1, 2
        /// and 5 with camera presets 1, 2 and 3 give 1 and 2.
        /// </summary>
        private List<PresetZoneMapping> UpdatePresetZoneMappings(List<PresetZoneMapping> presetZoneMappings,
            List<CameraPreset> cameraPresets)
        {
            if (presetZoneMappings == null || presetZoneMappings.Count == 0)
            {
                return presetZoneMappings;
            }

            return presetZoneMappings
                .Where(mapping => cameraPresets.Any(c => c.Id == mapping.Id))
                .ToList();
        }

        /// <summary>
        /// Stops camera-auto tracking
        /// </summary>
        public void Stop()
        {
            // Returns early only for Inactive. Any other status, NotConnected included, unsubscribes and
            // returns the engine to Inactive.
            if (TrackingEngineStatus == CameraTrackingStatus.Inactive)
            {
                return;
            }

            // The status is set before unsubscribing, so it reads Inactive even if the client
            // calls below throw.
            TrackingEngineStatus = CameraTrackingStatus.Inactive;

            _microphoneClient?.UnsubscribeFromBeamPositions();

            // Only the Fenlanix model had a priority zone activated by Start, so only that model
            // deactivates one.
            if (_microphoneTypeModel == MicrophoneTypeModel.FenlanixTeamConnectCeiling2)
            {
                if (_microphoneClient is IFenlanixMicrophoneControllerClient client)
                    client.DeactivatePriorityZone();
            }

            _logger.Info($"Camera tracking has stopped");
        }

        /// <summary>
        /// Builds the beam callback. A beam carrying a peak records it and is gated on it. A
        /// position-only beam is gated on the last peak and, if loud enough, lets the algorithm
        /// decide whether to move. Gate failures become a TrackingEngineException, which starts or
        /// extends a silent run; once the run reaches SilencePeriod, the camera goes home once.
        /// </summary>
        private IMicrophoneControllerClient.ProcessBeamPosition ConstructProcessor()
        {
            return async beam =>
            {
                // A completely empty beam is ignored and does not touch the timestamp or the
                // silence state.
                if (beam.Azimuth is null && beam.Elevation is null && beam.AudioPeak is null)
                {
                    return;
                }

                // The timestamp is taken from every non-empty beam, peak-only ones included, so
                // silence duration is measured against the newest beam time.
                _currentBeamPosition.TimeStamp = beam.TimeStamp;
                if (beam.Azimuth.HasValue)
                {
                    _currentBeamPosition.Azimuth = beam.Azimuth;
                }
                if (beam.Elevation.HasValue)
                {
                    _currentBeamPosition.Elevation = beam.Elevation;
                }

                TrackingEngineException? tee = null;
                try
                {
                    if (beam.AudioPeak != null)
                    {
                        _logger.Trace($"New audio peak: {beam.TimeStamp},  peak={beam.AudioPeak}");
                        // For example, with a threshold of 10, a peak of 12 is stored and passes,
                        // while a peak of 10 is stored and then throws.
                        _previousAudioPeakValue = (int) beam.AudioPeak;
                        if (beam.AudioPeak <= AudioPeakSilenceThreshold)
                        {
                            throw new TrackingEngineException(
                                $"Audio Peak received is below the threshold: Audio Peak = {_previousAudioPeakValue}");
                        }
                    }
                    else
                    {
                        // If previous audio peak is below threshold, don't track to sound.
                        if (_previousAudioPeakValue <= AudioPeakSilenceThreshold)
                        {
                            throw new TrackingEngineException(
                                $"Beam position received but audio peak is below the threshold: Audio Peak = {_previousAudioPeakValue}");
                        }

                        // The move target is read from CurrentPreset after the algorithm has made
                        // its decision.
                        if (_trackingAlgorithm.ShouldMoveCameraToCurrentPreset(_currentBeamPosition))
                        {
                            await _cameraClient.MoveToPreset(_trackingAlgorithm.CurrentPreset);
                        }
                    }

                    //Reset silence tracking
                    _isSilenceStarted = false;
                }
                catch (TrackingEngineException t)
                {
                    // The silence exception is kept and handled after the try, so camera and
                    // wrapped errors below neither reset nor advance the silent run.
                    tee = t;
                }
                catch (CameraControllerException e)
                {
                    _logger.Error(e.Message);
                }
                catch (AggregateException e)
                {
                    // Wrapped failures are only logged, by the type of their inner exception;
                    // silence state stays as it was.
                    if (e.InnerException is TrackingEngineException)
                    {
                        _logger.Warn("TrackingEngine: " + e.InnerException.Message);
                    }
                    else if (e.InnerException is CameraControllerException)
                    {
                        _logger.Error("CameraControllerException: " + e.InnerException.Message);
                    }
                    else
                    {
                        _logger.Error(e.InnerException?.Message);
                    }
                }

                if (tee != null)
                {
                    if (!_isSilenceStarted)
                    {
                        // The first silent beam starts the run, using DateTime.Now if the beam has
                        // no timestamp. For example, with SilencePeriod 30 s, a silent beam at +29
                        // s does nothing, one at +31 s moves home, and later silent beams do not
                        // move again.
                        _silenceStartTime = _currentBeamPosition.TimeStamp ?? DateTime.Now;
                        _isSilenceStarted = true;
                        _isAtHomePreset = false;
                    }
                    else
                    {
                        // If the current timestamp is null, duration is null, the comparison below
                        // is false, and no move happens.
                        var duration = _currentBeamPosition.TimeStamp - _silenceStartTime;

                        // When tracking is silence and we are not in the home position yet, move camera to home position after timeout has passed.
                        if (!_isAtHomePreset && duration >= _silencePeriod)
                        {
                            _logger.Info($"Silence detected, moving to home preset");
                            await _cameraClient.MoveToPreset(HomePreset);
                            // Keeps the algorithm in step with the camera so later beams are
                            // judged against the home preset.
                            _trackingAlgorithm.CurrentPreset = HomePreset;
                            _isAtHomePreset = true;
                        }
                    }

                    //log the information
                    if (!tee.Message.Contains("Audio Peak"))
                        _logger.Warn(tee.Message);
                    else
                        _logger.Trace(tee.Message);
                }
            };
        }
        /// <summary>
        /// A missing or unreadable file leaves all current settings as they are. An unrecognised
        /// microphone model name falls back to FenlanixTeamConnectCeiling2.
        /// </summary>
        private void ReloadProfileSettings(string path)
        {
            if (!File.Exists(path))
                return;

            RoomProfile profile;
            try
            {
                using var sr = new StreamReader(path);
                profile = JsonConvert.DeserializeObject<RoomProfile>(sr.ReadToEnd())!;
            }
            catch (Exception ex)
            {
                _logger.Error($"could not read profile at {path}", ex.Message);
                return;
            }

            // Enum.TryParse is case-sensitive by default, so "ShureMXA920" parses while a
            // different casing, or a null name, falls back to Fenlanix.
            if (!Enum.TryParse(profile.MicrophoneModel, out _microphoneTypeModel))
            {
                _microphoneTypeModel = MicrophoneTypeModel.FenlanixTeamConnectCeiling2;
            }

            // Replaces the existing microphone client with one for the parsed model.
            CreateMicrophoneClient();

            // A model that parses to Unknown gives a null client, which has no address to set.
            if (_microphoneClient != null)
                _microphoneClient.IpAddress = profile.MicrophoneIpAddress;
            _cameraClient.IpAddress = profile.CameraIpAddress;

            // Populating the in-memory runtime setup variables
            _profileName = profile.Name;
            // These go through the property setters, so their validation applies. A delay outside
            // 0 to 5000, a main threshold outside 50 to 100, or an unknown priority level throws
            // out of this method, and the settings after it are not applied.
            CameraMoveDelay = profile.CameraDelay;
            CameraMoveSpeed = profile.CameraSpeed;
            MicrophoneAudioThreshold = profile.MicrophoneAudioThreshold;
            MainPresetThreshold = profile.MainPresetThreshold;
            PriorityPresetThreshold = profile.PriorityPresetThreshold;
            AudioPeakSilenceThreshold = profile.AudioPeakSilenceThreshold;
            // The profile's duration is in whole seconds, converted by the SilencePeriod setter.
            SilencePeriod = profile.SilenceDuration;
        }

        private void SetMappingFilePathForPresetZoneMappingLoader()
        {
            // Called before each Load so the loader follows the current FilePath.
            _presetZoneMappingLoader.FilePath = FilePath;
        }

        public void Dispose()
        {
            // Only the microphone client is disposed here; the camera client is not.
            _microphoneClient?.Dispose();
        }
    }
}
