/*
 * Reads and updates the tracking engine's tuning values through GET and POST on the controller's
 * base route. GetConfiguration gathers the current engine properties into a Configuration,
 * converting the camera delay from milliseconds to seconds. SetConfiguration applies only the
 * fields the client sent, each through a private setter that writes the engine property and logs
 * the new value. It then persists the request to the active room profile. Because the engine is
 * changed before the profile is written, a failed write leaves the new values active in the engine
 * but not stored.
 */
using System;
using CameraAudioTrackingDtos;
using Microsoft.AspNetCore.Mvc;
using NLog;
using TrackingEngineBizApi;
using TrackingEngineWebApi.Services;
using TrackingEngineWebApi.Helpers;
using Microsoft.AspNetCore.Authorization;


namespace TrackingEngineWebApi.Controllers
{
    [ApiController]
    [Route("/api/[controller]")]
    [ServiceFilter(typeof(ValidationFilterAttribute))]
    public class ConfigurationController : ControllerBase
    {
        private readonly ITrackingEngine _trackingEngine;
        private readonly ISettingsHelper _settingsHelper;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();


        public ConfigurationController(ITrackingEngine trackingEngine)
        {
            _trackingEngine = trackingEngine;
            _settingsHelper = new SettingsHelper();
        }

        [HttpGet]
        public Configuration GetConfiguration()
        {
            Configuration configuration = new Configuration();
            // The engine holds the delay in milliseconds. Dividing by 1000.0 keeps the fraction,
            // so 2500 becomes 2.5 seconds.
            configuration.Delay = _trackingEngine.CameraMoveDelay / 1000.0;
            configuration.Speed = _trackingEngine.CameraMoveSpeed;
            configuration.AudioThreshold = _trackingEngine.MicrophoneAudioThreshold;
            configuration.PriorityPresetThreshold = _trackingEngine.PriorityPresetThreshold;
            configuration.AudioPeakSilenceThreshold = _trackingEngine.AudioPeakSilenceThreshold;
            configuration.SilenceDuration = _trackingEngine.SilencePeriod;

            return configuration;
        }

        [HttpPost]
        public void SetConfiguration([FromBody]Configuration config)
        {
            // Each field is nullable, so a client can send a partial update; any field left out
            // keeps its current engine value.
            if (config.Delay != null)
            {
                SetCameraDelay((double)config.Delay);
            }
            if (config.Speed != null)
            {
                SetCameraSpeed((int)config.Speed);
            }

            if (config.AudioThreshold != null)
            {
                SetMicrophoneAudioThreshold((AudioThresholdLevel)config.AudioThreshold);
            }

            if (config.PriorityPresetThreshold != null)
            {
                SetPriorityPresetThreshold((PriorityPresetThresholdLevel)config.PriorityPresetThreshold);
            }

            if (config.AudioPeakSilenceThreshold != null)
            {
                SetAudioPeakThreshold((int)config.AudioPeakSilenceThreshold);
            }

            if (config.SilenceDuration != null)
            {
                SetSilenceDuration((int)config.SilenceDuration);
            }

            //persist the configuration data to the room profile.
            try
            {
                // The whole incoming config, null fields included, is passed along with the
                // profile name from the engine's current setup.
                _settingsHelper.UpdateRoomProfile(_trackingEngine.SystemSetup.ProfileName, config);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                // Rethrowing gives the caller an error even though the engine values above were
                // already applied.
                throw;
            }
        }

        private void SetPriorityPresetThreshold(PriorityPresetThresholdLevel priorityPresetThreshold)
        {
            _trackingEngine.PriorityPresetThreshold = priorityPresetThreshold;
            _logger.Info($"New priority preset threshold is set to {priorityPresetThreshold}");
        }

        private void SetMicrophoneAudioThreshold(AudioThresholdLevel audioThreshold)
        {
            _trackingEngine.MicrophoneAudioThreshold = audioThreshold;
            _logger.Info($"New microphone audio threshold is set to {audioThreshold}");
        }

        private void SetCameraSpeed(int speed)
        {
            _trackingEngine.CameraMoveSpeed = speed;
            _logger.Info($"New camera speed is set to {speed}");
        }

        private void SetCameraDelay(double delay)
        {
            // Converts seconds back to milliseconds. The int cast truncates, so 1.25 gives 1250
            // and 0.0004 gives 0.
            _trackingEngine.CameraMoveDelay = (int)(delay * 1000);
            _logger.Info($"New camera delay is set to {delay} seconds");
        }

        private void SetAudioPeakThreshold(int audioPeakThreshold)
        {
            _trackingEngine.AudioPeakSilenceThreshold = audioPeakThreshold;
            _logger.Info($"New audio peak threshold is set to {audioPeakThreshold} db");
        }

        private void SetSilenceDuration(int silenceDuration)
        {
            _trackingEngine.SilencePeriod = silenceDuration;
            _logger.Info($"New silence duration is set to {silenceDuration} seconds");
        }
    }
}
