/*
 * Message under the # root address whose Cancel field defaults to true.
 */
namespace MicrophoneController.SscMessages
{
    [RootAddress("#")]
    public class SscCancellationMessage : ISscMessage
    {
        public bool Cancel = true;
    }

}
