/*
 * Exception that carries a RoomProfileErrorCode alongside its message, which defaults to empty.
 */
namespace TrackingEngineWebApi
{
    public class RoomProfileException : Exception
    {
        public RoomProfileErrorCode ErrorCode { get; }

        public RoomProfileException(RoomProfileErrorCode errorCode, string message = "") : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
