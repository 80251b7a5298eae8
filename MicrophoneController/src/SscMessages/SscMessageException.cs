using System;

namespace MicrophoneController.SscMessages
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   SscMessageException.cs
    //
    // @brief  SSC message exception
    //
    #endregion
    public class SscMessageException : Exception
    {
        /// <summary>
        /// Raised for SSC parse and validation failures; no inner exception is kept.
        /// </summary>
        public SscMessageException(string message) : base(message)
        {

        }
    }
}
