/*
 * Defines the enums these records use; every enum except the authentication error code has
 * StringEnumConverter, so Json.NET writes those as names rather than numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CameraAudioTrackingDtos
{
    /// <summary>
    /// Has no string converter, so Json.NET writes it as its integer value, starting at 0 for
    /// InternalError.
    /// </summary>
    public enum TrackingEngineAuthenticationErrorCode
    {
        InternalError,
        ForcedLogoutOfAdministratorIsRequired,
        ForcedLogoutOfOperatorIsRequired,
        UserNotFound,
        IncorrectPassword,
        Unauthorized
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum MicrophoneTypeModel
    {
        Unknown,
        ShureMXA920,
        FenlanixTeamConnectCeiling2
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum AudioThresholdLevel
    {
        Quiet,
        Normal,
        Loud
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PriorityPresetThresholdLevel
    {
        Max,
        Mid,
        Low
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum CameraTrackingStatus
    {
        Active,
        Inactive,
        NotConnected,
        NotCalibrated
    }
}
