/*
 * Puts a UdpClient behind IUdpClient. Connect throws away the current socket and builds a fresh
 * one, so an adapter can be pointed at another host. The socket is then connected to that remote
 * address. The synchronous Receive reads into the endpoint stored by Connect.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MicrophoneController.NetworkAdapters
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   UdpClientAdapter.cs
    //
    // @brief  A wrapper class around dotnet c# UdpClient, created to allow mocking of UDP
    //
    #endregion
    public class UdpClientAdapter : IUdpClient
    {
        private UdpClient _client;
        private IPEndPoint _remoteIpEndPoint;
        private string _ipAddress;
        private int _port;

        public UdpClientAdapter()
        {
            CreateUdpClient();
        }
        
        public int Send(byte[] encodedMessage, int messageLength)
        {
            return _client.Send(encodedMessage, messageLength);
        }
        
        public void Connect(string ipAddress, int port)
        {
            // The old socket is disposed before it is replaced, so each reconnect leaves only one
            // open socket.
            _client.Dispose();
            CreateUdpClient();
            _ipAddress = ipAddress;
            _port = port;
            _client.Connect(_ipAddress, _port);
            // ipAddress must be a numeric IP literal, because IPAddress.Parse throws on anything
            // else, even where the Connect call above would accept it.
            _remoteIpEndPoint = new IPEndPoint(IPAddress.Parse(_ipAddress), _port);
        }

        public byte[] Receive()
        {
            return _client.Receive(ref _remoteIpEndPoint);
        }

        public Task<UdpReceiveResult> ReceiveAsync()
        {
            return _client.ReceiveAsync();
        }
        
        private void CreateUdpClient()
        {
            _client = new UdpClient();
            // Both timeouts are 1000 ms and apply to the synchronous Send and Receive, which throw
            // SocketException when they run out. ReceiveAsync does not observe ReceiveTimeout.
            _client.Client.SendTimeout = 1000;
            _client.Client.ReceiveTimeout = 1000;
        }
        
        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
