/*
 * Mutable user name and password pair with no validation.
 */
namespace CameraAudioTrackingDtos
{
    public class Credential
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
