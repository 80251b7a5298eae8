/*
 * Immutable authentication outcome that pairs a message with an error code; the constructor sets
 * both, and neither can change afterwards.
 */
namespace CameraAudioTrackingDtos
{
    public class AuthenticationResult
    {
        public AuthenticationResult(string message, TrackingEngineAuthenticationErrorCode errorCode)
        {
            Message = message;
            ErrorCode = errorCode;
        }

        public string Message { get; }
        public TrackingEngineAuthenticationErrorCode ErrorCode { get; }
    }
}
