using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MicrophoneController.NetworkAdapters
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   IUdpClient.cs
    //
    // @brief  An interface defining methods that a UDP client should implement
    //
    #endregion
    public interface IUdpClient : IDisposable
    {
        void Connect(string ipAddress, int port);
        /// <summary>
        /// Returns the number of bytes sent.
        /// </summary>
        int Send(byte[] encodedMessage, int messageLength);
        /// <summary>
        /// Returns one datagram.
        /// </summary>
        byte[] Receive();
        Task<UdpReceiveResult> ReceiveAsync();
    }
}
