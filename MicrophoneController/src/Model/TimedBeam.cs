using MicrophoneController.SscMessages;
using System;

namespace MicrophoneController.Model
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   TimedBeam.cs
    //
    // @brief  A beam SSC Metering message with a timestamp for when it was created
    //
    #endregion
    public class TimedBeam : Beam
    {
        /// <summary>
        /// Null when the creation time was not recorded.
        /// </summary>
        public DateTime? TimeStamp { get; set; }
    }
}
