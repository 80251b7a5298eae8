using CalibrationApi;
using Microsoft.AspNetCore.SignalR;

namespace TrackingEngineWebApi.Hubs
{
    /// <summary>
    /// Lets a client read the live azimuth while a preset is being calibrated.
    /// </summary>
    public class CalibrationHub : Hub
    {
        private readonly ICalibration _calibration;

        public CalibrationHub(ICalibration calibration)
        {
            _calibration = calibration;
        }

        public Task<int> GetAzimuth()
        {
            return _calibration.GetAzimuthAsync();
        }
    }
}
