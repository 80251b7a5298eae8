/*
 * Thrown by the beam subscription when no reply or no confirmation arrives; it adds no members of
 * its own.
 */
using System;

namespace MicrophoneController
{
    public class MicrophoneControllerException : Exception
    {
        public MicrophoneControllerException()
        {
        }

        public MicrophoneControllerException(string message) : base(message)
        {
        }
    }
}
