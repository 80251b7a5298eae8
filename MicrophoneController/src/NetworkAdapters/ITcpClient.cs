using System;

namespace MicrophoneController.NetworkAdapters
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   ITcpClient.cs
    //
    // @brief  An interface defining methods that a TCP client should implement
    //
    #endregion
    public interface ITcpClient : IDisposable
    {
        void Connect(string ipAddress, int port);
        /// <summary>
        /// Adapter implementations may ignore messageLength.
        /// </summary>
        int Send(byte[] encodedMessage, int messageLength);
        int Send(byte[] encodedMessage);
        /// <summary>
        /// Returns the bytes from a single read, which may not line up with message boundaries.
        /// </summary>
        byte[] Receive();
        void Close();
    }
}
