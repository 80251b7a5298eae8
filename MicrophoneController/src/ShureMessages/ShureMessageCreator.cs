using System.Text;

namespace MicrophoneController.ShureMessages
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   ShureMessageCreator.cs
    // 
    // @brief  Messages to be sent as ASCII string over TCP to Shure microphone controller
    //
    #endregion
    public static class ShureMessageCreator
    {
        /// <summary>
        /// The controller uses ASCII commands framed by "&lt; " and " &gt;".
        /// </summary>
        public static byte[] CreateGetModelMessage()
        {
            string message = "< GET MODEL >";
            return Encoding.ASCII.GetBytes(message);
        }

        /// <summary>
        /// The rate is formatted with the current culture; the controller's accepted range is not
        /// checked here.
        /// </summary>
        public static byte[] CreateSetTalkerPositionRateMessage(int rate)
        {
          string message = $"< SET TALKER_POSITION_RATE {rate} >";
          return Encoding.ASCII.GetBytes(message);
        }

        public static byte[] CreateSetRmsRateMessage(int rate)
        {
          string message = $"< SET METER_RATE {rate} >";
          return Encoding.ASCII.GetBytes(message);
        }
    }
}
