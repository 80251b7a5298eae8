/*
 * Talks to a network PTZ camera over plain HTTP at the address held in IpAddress, which starts as
 * the CameraIpAddress configuration value and can be set later. The preset listing, current-preset
 * query, move and initialise calls all pass through Request, which builds the URL from IpAddress
 * and a relative path, requires a success status, deserializes the JSON body and turns every
 * failure into a CameraControllerException. TestIpAddress is the exception: it probes an address
 * given by the caller and reports the outcome as a status code instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading.Tasks;
using CameraAudioTrackingDtos;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using NLog;

namespace CameraController
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   SelnevelPtzCameraClient.cs
    //
    // @brief  Steers the camera through its HTTP preset interface on port 80, with JSON bodies
    //
    #endregion
    public class SelnevelPtzCameraClient : ICameraControllerClient
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used for every request; this class never disposes it.
        /// </summary>
        private readonly HttpClient _httpClient;

        public string IpAddress { get; set; }
        /// <summary>
        /// Sent as the speed query value of each move, so 100 yields presets/3/move?speed=100
        /// unless a caller sets another value first.
        /// </summary>
        public int CameraSpeed { get; set; } = 100;

        public SelnevelPtzCameraClient(HttpClient httpClient, IConfiguration config)
        {
            _httpClient = httpClient;
            // Copied once here; later requests follow the property, so setting IpAddress redirects
            // them without a new client.
            IpAddress = config["CameraIpAddress"];
        }

        /// <summary>
        /// A camera is reachable when it lists its presets. Null or blank is unreachable without
        /// sending anything.
        /// </summary>
        public CameraControllerStatusCode TestIpAddress(string ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                return CameraControllerStatusCode.CameraIpAddressUnreachable;
            }
            try
            {
                // Blocks on the call because the method is synchronous, and targets the given
                // address, not IpAddress, so probing a candidate never changes where later
                // requests go.
                using var response = _httpClient.GetAsync($"http://{ipAddress}/presets").GetAwaiter().GetResult();
                // An error status throws here and falls to the general catch, so a device that
                // answers with an error counts as unreachable.
                response.EnsureSuccessStatusCode();
                return CameraControllerStatusCode.CameraIpAddressReachable;
            }
            catch (HttpRequestException e) when (e.InnerException is AuthenticationException)
            {
                // Only a request failure whose inner exception is an AuthenticationException gets
                // here, giving the certificate status instead of unreachable.
                _logger.Warn("Camera at " + ipAddress + " has an invalid certificate: " + e.Message);
                return CameraControllerStatusCode.CameraHasInvalidCertificate;
            }
            catch (Exception e)
            {
                // Any other failure, such as a refused connection or an error status, is logged
                // and reported rather than thrown.
                _logger.Warn("Exception when connecting to camera at " + ipAddress + ": " + e.Message);
                return CameraControllerStatusCode.CameraIpAddressUnreachable;
            }
        }

        public Task<List<CameraPreset>> GetPresets()
        {
            return Request<List<CameraPreset>>(HttpMethod.Get, "presets");
        }

        public Task<int> GetCurrentPreset()
        {
            // The body is read as a bare JSON number, such as 3.
            return Request<int>(HttpMethod.Get, "presets/current");
        }

        public Task MoveToPreset(int preset)
        {
            return Request<object>(HttpMethod.Post, $"presets/{preset}/move?speed={CameraSpeed}");
        }

        public void Initialise()
        {
            // Blocks until the camera answers; GetResult rethrows the CameraControllerException
            // from Request itself, not wrapped in an AggregateException.
            Request<object>(HttpMethod.Post, "initialise").GetAwaiter().GetResult();
        }

        /// <summary>
        /// Any failure, a refused status or an unreadable body included, becomes a
        /// CameraControllerException.
        /// </summary>
        private async Task<T> Request<T>(HttpMethod method, string path)
        {
            try
            {
                // IpAddress is read at each call, so a changed address takes effect on the next
                // request.
                using var request = new HttpRequestMessage(method, $"http://{IpAddress}/{path}");
                using var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
            catch (Exception e)
            {
                // Logged, then rethrown wrapped, so callers catch one exception type and still
                // find the original as InnerException.
                _logger.Error($"Camera request {method} /{path} at {IpAddress} failed: {e.Message}");
                throw new CameraControllerException($"Camera at {IpAddress} failed {method} /{path}: {e.Message}", e);
            }
        }
    }
}
