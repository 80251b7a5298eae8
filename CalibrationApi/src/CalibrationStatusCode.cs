/*
 * Names the calibration failure kinds, with the unknown error fixed at zero.
 */
namespace CalibrationApi
{
    public enum CalibrationStatusCode
    {
        UnknownCalibrationError = 0,
        NoAzimuthAvailable
    }
}
