/*
 * Setup input with a profile name, the microphone model as an enum (RoomProfile keeps it as a
 * string), and both device addresses.
 */
namespace CameraAudioTrackingDtos
{
    public class Setup
    {
        public string               ProfileName       { get; set; }
        public MicrophoneTypeModel  MicrophoneType    { get; set; }
        public string               MicIpAddress      { get; set; }
        public string               CameraIpAddress   { get; set; }
    }
}
