/*
 * Public contract of the tracking engine: system setup, tuning properties, status, start and stop,
 * and mapping reload. It also holds the delay bounds and the status codes carried by
 * TrackingEngineException.
 */
using CameraAudioTrackingDtos;
using System;

namespace TrackingEngineBizApi
{
    public interface ITrackingEngine : IDisposable
    {
        /// <summary>
        /// Inclusive bounds in milliseconds; TrackingEngine's CameraMoveDelay setter rejects any
        /// value outside them.
        /// </summary>
        public const int DelayMinimum = 0;
        public const int DelayMaximum = 5000;

        Setup SystemSetup { get; set; }

        int CurrentPreset { get; set; }
        int CameraMoveDelay { get; set; }
        int CameraMoveSpeed { get; set; }
        int SilencePeriod { get; set; }
        AudioThresholdLevel MicrophoneAudioThreshold { get; set; }
        PriorityPresetThresholdLevel PriorityPresetThreshold { get; set; }

        CameraTrackingStatus TrackingEngineStatus { get; set; }
        int AudioPeakSilenceThreshold { get; set; }

        string FilePath { get; set; }
        
        void Start();
        void Stop();
        void ReloadMappingFileAndUpdateStatus();
        string GetVersion();
        void DisconnectFromProfile();
    }

    /// <summary>
    /// Codes attached to TrackingEngineException; Start uses ConnectionError when the camera or
    /// microphone cannot be reached or is rejected.
    /// </summary>
    public enum TrackingEngineStatusCode
    {
        UnknownTrackingEngineError,
        ConnectionError,
        TrackingMapCannotBeLoaded
    }
}
