/*
 * Base for messages under the audio root address; it adds no members.
 */
namespace MicrophoneController.SscMessages
{
    [RootAddress("audio")]
    public abstract class SscAudioMessage : ISscMessage
    {
    }
}
