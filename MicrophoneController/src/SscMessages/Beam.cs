/*
 * Beam angles; both are left null when the object is sent as a query.
 */
namespace MicrophoneController.SscMessages
{
    public class Beam: SscMeteringMessage
    {
        public int? Elevation { get; set; }
        public int? Azimuth { get; set; }
    }
}
