namespace MicrophoneController.NetworkAdapters
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   TcpClientFactory.cs
    //
    // @brief  A factory class of the TcpClientAdapter (which is a wrapper class around dotnet c# TcpClient)
    // 
    #endregion
    public class TcpClientFactory : ITcpClientFactory
    {
        /// <summary>
        /// Each call returns a new, unconnected adapter.
        /// </summary>
        public ITcpClient CreateTcpClient()
        {
            return new TcpClientAdapter();
        }
    }
}
