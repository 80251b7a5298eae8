/*
 * Drives camera preset calibration over HTTP. Presets are read and the camera is moved through the
 * camera client, while calibration runs are started, stopped and cleared through the calibration
 * service. Saved data goes back into the tracking engine by reloading its mapping file. Every
 * action passes the validation filter and carries the Administrator attribute set on the class.
 * StartCalibration depends on the engine's current setup, because it copies the microphone type
 * from that setup into the calibration service before starting. Saving data and deleting data for
 * vanished presets both end with a mapping reload, so the engine tracks with the updated map.
 */
using CalibrationApi;
using CameraAudioTrackingDtos;
using CameraController;
using Microsoft.AspNetCore.Mvc;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TrackingEngineBizApi;
using TrackingEngineWebApi.Services;

namespace TrackingEngineWebApi.Controllers
{
    [ApiController]
    [Route("/api/[controller]")]
    [ServiceFilter(typeof(ValidationFilterAttribute))]
    [Administrator]
    public class CalibrationController : ControllerBase
    {
        private readonly ICameraControllerClient _cameraControllerClient;
        private readonly ICalibration _calibration;
        private readonly ITrackingEngine _trackingEngine;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();


        public CalibrationController(ICameraControllerClient cameraControllerClient, ICalibration calibration, ITrackingEngine trackingEngine)
        {
            _cameraControllerClient = cameraControllerClient;
            _calibration = calibration;
            _trackingEngine = trackingEngine;
        }


        [Route("[action]")]
        [HttpGet]
        public async Task<IActionResult> GetPresets()
        {
            try
            {
                // Any failure while fetching presets, whatever its exception type, becomes a 404
                // carrying the exception message.
                List<CameraPreset> cameraPresetsCollection = await _cameraControllerClient.GetPresets();
                return Ok(cameraPresetsCollection);
            }
            catch (Exception e)
            {
                return NotFound(e.Message);
            }
        }

        [Route("[action]")]
        [HttpPost]
        public async Task MoveToPreset(int preset)
        {
            await _cameraControllerClient.MoveToPreset(preset);
        }


        [Route("[action]")]
        [HttpPost]
        public void InitialiseCalibration()
        {
            _calibration.LoadCalibrationDataFromMappingFile();
        }

        [Route("[action]")]
        [HttpPost]
        public void StartCalibration(int preset)
        {
            _logger.Info($"Start calibration for preset {preset}");
            // The microphone type must be in place before Start. It is taken from the engine's
            // current SystemSetup, so calibration runs for the microphone of the active setup.
            _calibration.MicrophoneType = _trackingEngine.SystemSetup.MicrophoneType;
            _calibration.Start(preset);
        }

        [Route("[action]")]
        [HttpPost]
        public void StopCalibration()
        {
            _logger.Info("Stop calibration");
            _calibration.Stop();
        }

        [Route("[action]")]
        [HttpPost]
        public void ClearCalibration(int preset)
        {
            _logger.Info($"Clear calibration for preset {preset}");
            _calibration.ClearCalibration(preset);
        }

        [Route("[action]")]
        [HttpGet]
        public IActionResult GetCalibrationData()
        {
            try
            {
                var calibrationData = _calibration.GetCalibrationData();
                return Ok(calibrationData);
            }

            catch(Exception e)
         {
                return NotFound(e.Message);
            }
            
        }

        [Route("[action]")]
        [HttpPost]
        public void SaveCalibrationData()
        {
            try
            {
                _calibration.SaveCalibrationData();
                // The reload runs only after the save succeeds. A TrackingEngineException from
                // either call is logged at Info and swallowed, so the request still ends in
                // success. Any other exception is logged as an error and rethrown.
                _trackingEngine.ReloadMappingFileAndUpdateStatus();
            }
            catch (TrackingEngineException)
            {
                _logger.Info("tracking map cannot be reloaded");
            }
            catch (Exception ex)
            {
                _logger.Error("Unexpected error saving calibration data " + ex.Message);
                throw;
            }
        }
        [Route("[action]")]
        [HttpPost]
        public void SetPriorityPreset(int preset)
        {
            _calibration.SetPriorityPreset(preset);
        }

        [Route("[action]")]
        [HttpPost]
        public void UnsetPriorityPreset()
        {
            _calibration.UnsetPriorityPreset();
        }

        [Route("[action]")]
        [HttpPost]
        public async Task DeleteCalibrationDataForNonexistentPresets()
        {
            await _calibration.DeleteCalibrationDataForNonexistentPresets();
            // Unlike SaveCalibrationData, nothing here catches errors, so a failure in either the
            // delete or the reload propagates out of the action.
            _trackingEngine.ReloadMappingFileAndUpdateStatus();
        }
    }
}
