/*
 * Metering message holding one peak input level, null when unset.
 */
namespace MicrophoneController.SscMessages
{
    public class InputPeakLevel: SscMeteringMessage
    {
        public int? Peak { get; set; }
    }
}
