using System;

namespace CameraController
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   CameraControllerException.cs
    //
    // @brief  Thrown when the camera gives no answer or refuses a request
    //
    #endregion
    public class CameraControllerException : Exception
    {
        public CameraControllerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
