/*
 * Holds one parsed talker position: X, Y, Z, a coverage area id and a lobe id.
 */
namespace MicrophoneController.model;

public class ShureTalkerPosition
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public int CoverageAreaId { get; set; }
    public int LobeId { get; set; }
}
