using CameraAudioTrackingDtos;

namespace CalibrationApi
{
    /// <summary>
    /// Interface for updating and loading calibration to or from a file
    /// </summary>
    public interface IPresetZoneMappingFileLoader
    {
        /// <summary>
        /// Path to calibration data file
        /// </summary>
        string FilePath { get; set; }

        /// <summary>
        /// Loads calibration data from the file
        /// </summary>
        /// <returns>List of calibration data</returns>
        List<PresetZoneMapping> Load();

        /// <summary>
        /// Saves calibration data to a file
        /// </summary>
        void Save(List<PresetZoneMapping> calibrationData);

        /// <summary>
        /// Marks the given preset as the only priority preset, creating an empty mapping for it
        /// when none exists.
        /// </summary>
        void UpdatePriorityPreset(int preset);
        /// <summary>
        /// Clears the priority flag on every mapping.
        /// </summary>
        void RemovePriorityPreset();
    }
}
