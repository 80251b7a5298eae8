using System.Collections.Generic;
using System.Threading.Tasks;
using CameraAudioTrackingDtos;

namespace CameraController
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   ICameraControllerClient.cs
    //
    // @brief  Interface for a client that steers a network PTZ camera between its presets
    //
    #endregion
    public interface ICameraControllerClient
    {
        string IpAddress { get; set; }

        /// <summary>
        /// Speed sent with every preset move.
        /// </summary>
        int CameraSpeed { get; set; }

        /// <summary>
        /// Returns whether a camera answers at the given address.
        /// </summary>
        CameraControllerStatusCode TestIpAddress(string ipAddress);

        Task<List<CameraPreset>> GetPresets();
        Task<int> GetCurrentPreset();
        Task MoveToPreset(int preset);
        void Initialise();
    }

    public enum CameraControllerStatusCode
    {
        CameraIpAddressReachable,
        CameraIpAddressUnreachable,
        CameraHasInvalidCertificate
    }
}
