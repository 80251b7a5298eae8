namespace MicrophoneController.SscMessages
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   SscMeteringMessage.cs
    //
    // @brief  Fenlanix SSC Metering subscription message
    //
    #endregion
    
    [RootAddress("m")]
    public abstract class SscMeteringMessage : ISscMessage
    {
        protected SscMeteringMessage()
        {
        }
    }
}
