/*
 * Per-room record that identifies the microphone and camera by address, with tracking tuning
 * values and calibration zones; every tuning field has a default, so a newly created profile
 * already holds usable values.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CameraAudioTrackingDtos
{
    public class RoomProfile
    {
        public string                         Name                         { get; set; }
        public string                         MicrophoneModel              { get; set; }
        public string                         MicrophoneIpAddress          { get; set; }
        public string                         CameraIpAddress              { get; set; }
        public int                            CameraSpeed                  { get; set; } = 100;
        public int                            CameraDelay                  { get; set; } = 2000;
        public AudioThresholdLevel            MicrophoneAudioThreshold     { get; set; } = AudioThresholdLevel.Normal;
        /// <summary>
        /// A plain int with no Configuration counterpart, while the priority threshold below uses
        /// the three-level enum.
        /// </summary>
        public int                            MainPresetThreshold          { get; set; } = 75;
        public PriorityPresetThresholdLevel   PriorityPresetThreshold      { get; set; } = PriorityPresetThresholdLevel.Mid;
        public int                            AudioPeakSilenceThreshold    { get; set; } = -99;
        public int                            SilenceDuration              { get; set; } = 10;
        /// <summary>
        /// Starts empty rather than null and holds one PresetZoneMapping per calibrated zone.
        /// </summary>
        public List<PresetZoneMapping>        CalibrationData              { get; set; } = new List<PresetZoneMapping>();
    }
}
