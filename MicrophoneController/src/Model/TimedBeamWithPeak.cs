namespace MicrophoneController.Model
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   TimedBeamWithPeak.cs
    //
    // @brief  A beam with azimuth and elevation values together with an input audio peak level
    // returning values from an SSC Metering message                
    //
    #endregion
    public class TimedBeamWithPeak : TimedBeam
    {
        /// <summary>
        /// Null means no peak level was paired with this beam.
        /// </summary>
        public int? AudioPeak { get; set; }
    }
}
