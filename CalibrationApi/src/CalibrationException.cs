namespace CalibrationApi
{
    /// <summary>
    /// The status code tells callers why calibration failed. It defaults to
    /// UnknownCalibrationError.
    /// </summary>
    public class CalibrationException : Exception
    {
        public CalibrationStatusCode StatusCode { get; }

        public CalibrationException(string message) : base(message)
        {
            StatusCode = CalibrationStatusCode.UnknownCalibrationError;
        }

        public CalibrationException(string message, CalibrationStatusCode statusCode) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
