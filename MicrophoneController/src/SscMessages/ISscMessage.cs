using Newtonsoft.Json;

namespace MicrophoneController.SscMessages
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   ISscMessage.cs
    //
    // @brief  Interface defining SSC messages that can be sent as JSON tree over TCP to Fenlanix microphone controllers
    //
    #endregion
    public interface ISscMessage
    {
        
    }
}
