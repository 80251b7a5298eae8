namespace MicrophoneController.NetworkAdapters
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   IUdpClientFactory.cs
    //
    // @brief  An interface giving access to a UdpClient instance
    //
    #endregion
    public interface IUdpClientFactory
    {
        /// <summary>
        /// Returns a new client for each call.
        /// </summary>
        IUdpClient CreateUdpClient();
    }
}
