/*
 * Optional tracking settings: each of the six properties is nullable and can be left null
 * independently, unlike the defaulted fields of RoomProfile.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CameraAudioTrackingDtos
{
    public class Configuration
    {
        public double? Delay { get; set; }
        public int? Speed { get; set; }
        public AudioThresholdLevel? AudioThreshold { get; set; }
        public PriorityPresetThresholdLevel? PriorityPresetThreshold { get; set; }
        public int? AudioPeakSilenceThreshold { get; set; }
        public int? SilenceDuration { get; set; }
    }
}
