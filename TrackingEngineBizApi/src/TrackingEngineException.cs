/*
 * Exception for tracking-engine failures that carries a TrackingEngineStatusCode, so callers can
 * tell connection problems apart from other errors.
 */
using System;

namespace TrackingEngineBizApi
{
    public class TrackingEngineException : Exception
    {
        public TrackingEngineStatusCode StatusCode { get; }
        /// <summary>
        /// The constructors without a code default to UnknownTrackingEngineError.
        /// </summary>
        public TrackingEngineException()
        {
            StatusCode = TrackingEngineStatusCode.UnknownTrackingEngineError;
        }

        public TrackingEngineException(string message) : base(message)
        {
            StatusCode = TrackingEngineStatusCode.UnknownTrackingEngineError;
        }
        
        /// <summary>
        /// Start uses this overload with ConnectionError when the camera or microphone cannot be
        /// reached.
        /// </summary>
        public TrackingEngineException(string message, TrackingEngineStatusCode statusCode): base(message)
        {
            StatusCode = statusCode;
        }
    }
}
