/*
 * Reports tracking status and version, and lets a client start or stop camera tracking or
 * reinitialise the camera, using the shared tracking engine and camera client. Every action except
 * the version query passes the validation filter. StartTracking reports any failure as a 404 with
 * its message, while stopping and camera initialisation let exceptions escape.
 */
using System;
using CameraController;
using Microsoft.AspNetCore.Mvc;
using NLog;
using CameraAudioTrackingDtos;
using TrackingEngineBizApi;
using Newtonsoft.Json;
using TrackingEngineWebApi.Services;
using MicrophoneController;

namespace TrackingEngineWebApi.Controllers
{
    [ApiController]
    [Route("/api/[controller]")]
    public class StatusController : Controller
    {
        private readonly ITrackingEngine _trackingEngine;
        private readonly ICameraControllerClient _cameraControllerClient;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public StatusController(ITrackingEngine trackingEngine, ICameraControllerClient cameraControllerClient)
        {
            _trackingEngine = trackingEngine;
            _cameraControllerClient = cameraControllerClient;
            
        }

        [HttpGet]
        [ServiceFilter(typeof(ValidationFilterAttribute))]
        public Status GetStatus()
        {
            Status status = new Status();
            status.TrackingStatus = _trackingEngine.TrackingEngineStatus;
            // The status is serialised to JSON here only for the log line; the object itself is
            // returned and serialised again by the framework.
            _logger.Info("Application status " + JsonConvert.SerializeObject(status) + " is retrieved from the backend");
            return status;
        }
        
       
        [HttpGet("version")]
        public String GetVersion()
        {
            String version = _trackingEngine.GetVersion();
            _logger.Info("Application version " + version + " is retrieved from the backend");
            return version;
        }
        
        [ServiceFilter(typeof(ValidationFilterAttribute))]
        [HttpPost("cameratracking/start")]
        public ObjectResult StartTracking()
        {
            try
            {
                // All four catch clauses below answer 404 with the exception message, so the
                // exception type makes no difference to the caller.
                _trackingEngine.Start();
                return Ok(true);
            }
            catch (CameraControllerException cameraException)
            {
                return NotFound(cameraException.Message);
            }
            catch (MicrophoneControllerException micException)
            {
                return NotFound(micException.Message);
            }
            catch (TrackingEngineException teException)
            {
                return NotFound(teException.Message);
            }
            catch (Exception e)
            {
                return NotFound(e.Message);
            }
        }

        [ServiceFilter(typeof(ValidationFilterAttribute))]
        [HttpPost("cameratracking/stop")]
        public void StopTracking()
        {
            _trackingEngine.Stop();
        }

        [ServiceFilter(typeof(ValidationFilterAttribute))]
        [HttpPost("camera/initialise")]
        public void InitialiseCamera()
        {
            // Stopping first leaves tracking off during and after initialisation, so a client must
            // call cameratracking/start again to resume.
            _trackingEngine.Stop();
            _cameraControllerClient.Initialise();
        }
    }
}
