/*
 * Carries a user name with current and new passwords, unvalidated.
 */
namespace CameraAudioTrackingDtos
{
    public class PasswordChangeDetails
    {
        public string UserName { get; set; }
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
    }
}
