/*
 * Source detection message whose Threshold carries a room string such as normal_room from the UDP
 * client.
 */
namespace MicrophoneController.SscMessages
{
    [RootAddress("source_detection")]
    public class SscSourceDetectionMessage : SscAudioMessage
    {
        public string Threshold { get; set; }
        public SscSourceDetectionMessage(string threshold) => Threshold = threshold;
    }
}
