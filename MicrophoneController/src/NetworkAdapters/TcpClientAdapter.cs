/*
 * Puts a TcpClient behind ITcpClient so that code using it can be given another implementation.
 * Each adapter owns the single TcpClient created in its constructor. Connect must succeed before
 * Send or Receive is called. Close and Dispose both release that same client.
 */
using System.Linq;
using System.Net.Sockets;

namespace MicrophoneController.NetworkAdapters
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   TcpClientAdapter.cs
    //
    // @brief  A wrapper class around dotnet c# TcpClient, created to allow mocking of TCP socket communication
    // 
    #endregion
    public class TcpClientAdapter : ITcpClient
    {
        private readonly TcpClient _tcpClient;

        public TcpClientAdapter()
        {
            _tcpClient = new TcpClient();
        }
        
        public void Connect(string ipAddress, int port)
        {
            _tcpClient.Connect(ipAddress, port);
        }

        public int Send(byte[] encodedMessage, int messageLength)
        {
            return _tcpClient.Client.Send(encodedMessage);
        }

        public int Send(byte[] encodedMessage)
        {
            return _tcpClient.Client.Send(encodedMessage);
        }

        public byte[] Receive()
        {
            // One call reads at most 8192 bytes, so a longer message comes back over several
            // Receive calls. The result is trimmed to the bytes actually read, so when the peer
            // has closed the connection (0 bytes) the result is an empty array.
            byte[] messageBuffer = new byte[8 * 1024];
            var nbrOfBytes = _tcpClient.Client.Receive(messageBuffer);

            return messageBuffer.Take(nbrOfBytes).ToArray();
        }
        
        public void Close()
        {
            _tcpClient.Close();
        }
        
        public void Dispose()
        {
            _tcpClient.Dispose();
        }
    }
}
