using System;

namespace MicrophoneController.ShureMessages
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   ShureMessageException.cs
    //
    // @brief  Shure parser exception
    //
    #endregion
    public class ShureMessageException : Exception
    {
        public ShureMessageException(string message) : base(message) { }
    }
}
