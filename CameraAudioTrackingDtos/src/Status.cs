/*
 * Wraps a single tracking status that serializes as its enum name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CameraAudioTrackingDtos
{
    public class Status
    {
        public CameraTrackingStatus TrackingStatus { get; set; }   
    }
}
