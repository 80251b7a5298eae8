/*
 * Authentication failure that carries a TrackingEngineAuthenticationErrorCode beside its message.
 * It derives from AuthenticationException, so it can also be caught as one.
 */
using System.Security.Authentication;
using CameraAudioTrackingDtos;

namespace TrackingEngineWebApi.Services
{
    public class TrackingEngineAuthenticationException : AuthenticationException
    {
        public TrackingEngineAuthenticationException(string message, TrackingEngineAuthenticationErrorCode errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public TrackingEngineAuthenticationErrorCode ErrorCode { get; }
    }
}
