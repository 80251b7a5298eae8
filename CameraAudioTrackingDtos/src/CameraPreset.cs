/*
 * Mutable preset record holding a numeric identifier and a name.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CameraAudioTrackingDtos
{
    public class CameraPreset
    {
        public int Id { get; set; }

        public string Name { get; set; }
     }
}
