namespace MicrophoneController.NetworkAdapters
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   ITcpClientFactory.cs
    //
    // @brief  An interface giving access to a TcpClient instance
    //
    #endregion
    public interface ITcpClientFactory
    {
        /// <summary>
        /// Returns a new, unconnected client for each call.
        /// </summary>
        ITcpClient CreateTcpClient();
    }
}
