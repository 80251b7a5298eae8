namespace MicrophoneController.NetworkAdapters
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   UdpClientFactory.cs
    //
    // @brief  A factory class of the UdpClientAdapter (which is a wrapper class around dotnet c# UdpClient)
    // 
    #endregion
    public class UdpClientFactory : IUdpClientFactory
    {
        /// <summary>
        /// Each call returns a new adapter with its own socket.
        /// </summary>
        public IUdpClient CreateUdpClient()
        {
            return new UdpClientAdapter();
        }
    }
}
