/*
 * Declares the calibration contract: reading an azimuth, keeping preset zone mappings in memory
 * and in a mapping file, calibrating one preset at a time, and setting the priority preset.
 */
using CameraAudioTrackingDtos;

namespace CalibrationApi
{
    public interface ICalibration
    {
        Task<int> GetAzimuthAsync();

        List<PresetZoneMapping> GetCalibrationData();
        void SaveCalibrationData();
        void LoadCalibrationDataFromMappingFile();

        MicrophoneTypeModel MicrophoneType { get; set; }

        void Start(int preset);
        void Stop();
        void ClearCalibration(int preset);

        void SetPriorityPreset(int preset);

        void UnsetPriorityPreset();

        Task DeleteCalibrationDataForNonexistentPresets();
    }
}
