using CameraAudioTrackingDtos;
using MicrophoneController;

namespace MicrophoneController
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   IMicrophoneControllerFactory.cs
    // 
    // @brief  A factory that creates a specific subtype of IMicrophoneControllerClient,
    // with reference to an enum value passed as parameter
    //
    #endregion
    public interface IMicrophoneControllerFactory
    {
        /// <summary>
        /// Selects the concrete client by microphone type.
        /// </summary>
        IMicrophoneControllerClient CreateMicrophoneControllerClient(
            MicrophoneTypeModel microphoneType);
    }
}
