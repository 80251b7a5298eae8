using System;
using System.Threading.Tasks;
using CameraAudioTrackingDtos;
using MicrophoneController.Model;
using MicrophoneController.SscMessages;

namespace MicrophoneController
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   IMicrophoneControllerClient.cs
    // 
    // @brief  Interface for a client that communicates with a microphone controller
    //
    #endregion
    public interface IMicrophoneControllerClient : IDisposable
    {
        /// <summary>
        /// Called for each beam update received while subscribed.
        /// </summary>
        public delegate Task ProcessBeamPosition(TimedBeamWithPeak beam);

        int MinInterval { get; set; }
        string IpAddress { get; set; }
        
        /// <summary>
        /// Retrieve the beam position of the current microphone controller 
        /// </summary>
        Beam GetBeamPosition();

        /// <summary>
        /// Subscribe to future beam positions of the current microphone controller, will be processed
        /// asynchronously
        /// </summary>
        void SubscribeToBeamPositions(ProcessBeamPosition processor);

        /// <summary>
        /// Unsubscribe from future beam position
        /// </summary>
        void UnsubscribeFromBeamPositions();

        /// <summary>
        /// Returns whether a controller answers at the given address.
        /// </summary>
        bool TestIpAddress(string ipAddress);
    }

    /// <summary>
    /// Adds controls specific to Fenlanix controllers, namely the audio threshold and the priority
    /// zone.
    /// </summary>
    public interface IFenlanixMicrophoneControllerClient : IMicrophoneControllerClient, IDisposable
    {
        void SetAudioThresholdLevel(AudioThresholdLevel audioThreshold);
        /// <summary>
        /// Only the azimuth bounds are taken; elevation bounds are chosen by the implementation.
        /// </summary>
        void SetAndActivatePriorityZone(int azimuthMin, int azimuthMax);
        void DeactivatePriorityZone();
    }

    /// <summary>
    /// Shure controllers add nothing of their own to the common client.
    /// </summary>
    public interface IShureMicrophoneControllerClient : IMicrophoneControllerClient
    {
    }
}
