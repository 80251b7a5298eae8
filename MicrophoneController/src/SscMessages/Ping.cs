/*
 * Carries no fields; only its osc root address sets it apart.
 */
namespace MicrophoneController.SscMessages
{
    [RootAddress("osc")]
    public class Ping : ISscMessage
    {
    }
}
