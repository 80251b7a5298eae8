using CameraAudioTrackingDtos;

namespace CalibrationApi
{
    /// <summary>
    /// Derives microphone settings from the calibrated preset zone mappings.
    /// </summary>
    public static class Calculator
    {
        /// <summary>
        /// The priority zone is the azimuth range of the priority preset. Without a priority
        /// preset, or with one not yet calibrated (-1 boundaries), there is no zone.
        /// </summary>
        public static (int minAzimuthValue, int maxAzimuthValue) CalculatePriorityZone(List<PresetZoneMapping> presetZoneMappings)
        {
            var priorityPreset = presetZoneMappings?.FirstOrDefault(p => p.IsPriorityPreset);

            if (priorityPreset == null || priorityPreset.MinAzimuthBoundary == -1 || priorityPreset.MaxAzimuthBoundary == -1)
            {
                throw new CalibrationException("No calibrated priority preset", CalibrationStatusCode.NoAzimuthAvailable);
            }

            return (priorityPreset.MinAzimuthBoundary, priorityPreset.MaxAzimuthBoundary);
        }
    }
}
