/*
 * Describes one preset's azimuth zone: min and max boundaries, a sample list that starts empty
 * rather than null, and priority and poor-quality flags.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace CameraAudioTrackingDtos
{
    public class PresetZoneMapping
    {
        public int Id { get; set; }

        public int MinAzimuthBoundary { get; set; }

        public int MaxAzimuthBoundary { get; set; }

        public List<int> AzimuthData { get; set; } = new List<int>();

        public bool IsPriorityPreset { get; set; }

        public bool IsPoorQuality { get; set; }
    }
}
