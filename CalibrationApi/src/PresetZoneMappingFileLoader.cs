/*
 * Keeps the preset zone mappings inside a JSON room profile file. Load never throws: it returns an
 * empty list on any failure. Save reads the existing profile, replaces only its CalibrationData
 * and rewrites the file, so the other profile fields survive. Priority changes read the list
 * through LoadStoredMappings, change the flags and write it back through Save.
 */
using CameraAudioTrackingDtos;
using Newtonsoft.Json;
using Microsoft.Extensions.Configuration;
using NLog;

namespace CalibrationApi
{
    public class PresetZoneMappingFileLoader : IPresetZoneMappingFileLoader
    {
        private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

        public string FilePath { get; set; }

        public PresetZoneMappingFileLoader(string filePath)
        {
            FilePath = Environment.ExpandEnvironmentVariables(filePath);
            // Environment variables are expanded first. Path.Combine then returns a rooted path
            // unchanged and puts the application base directory in front of a relative one, so
            // "data\map.json" becomes BaseDirectory plus "data\map.json".
            FilePath = Path.Combine(AppContext.BaseDirectory, FilePath);
        }

        /// <summary>
        /// The configuration key must be present: a missing key gives null, and
        /// ExpandEnvironmentVariables throws ArgumentNullException on null.
        /// </summary>
        public PresetZoneMappingFileLoader(IConfiguration config)
            : this(config["PresetZoneMappingFilePath"])
        {
        }

        /// <summary>
        /// Loads preset zone mapping data from FilePath
        /// </summary>
        /// <returns>List of preset zone mapping data</returns>
        public List<PresetZoneMapping> Load()
        {
            try
            {
                using var reader = new StreamReader(FilePath);
                var roomProfile = JsonConvert.DeserializeObject<RoomProfile>(reader.ReadToEnd());

                // Two or more priority presets cause every mapping to be dropped, not just the
                // flags. A null CalibrationData throws here and ends in the catch below.
                if (roomProfile != null && roomProfile.CalibrationData.Count(m => m.IsPriorityPreset) > 1)
                {
                        _logger.Warn($"Failed to load preset zone mapping {FilePath}: more than one priority preset defined");
                        return new List<PresetZoneMapping>();
                }

                _logger.Info($"Preset zone mappings loaded from {FilePath}");
                return roomProfile?.CalibrationData ?? new List<PresetZoneMapping>();
            }
            catch (Exception e)
            {
                // A missing file, bad JSON and any other error all give an empty list, so the
                // caller cannot tell them apart from an empty profile.
                _logger.Warn($"Failed to load preset zone mapping {FilePath}: {e.Message}");
                return new List<PresetZoneMapping>();
            }
        }

        /// <summary>
        /// Saves the calibration data to FilePath
        /// </summary>
        public void Save(List<PresetZoneMapping> calibrationData)
        {
            RoomProfile roomProfile;
            try
            {
                // The profile must already exist and parse, because it supplies every field except
                // CalibrationData; Save never creates the file.
                using var reader = new StreamReader(FilePath);
                roomProfile = JsonConvert.DeserializeObject<RoomProfile>(reader.ReadToEnd());
            }
            catch
            {
                _logger.Error("Room profile is not found. " + FilePath);
                throw new CalibrationException("Room profile is not found.");
            }
            if (roomProfile == null)
                throw new CalibrationException("File did not contain a room profile");

            // The priority count is not checked here, so a list with two priority presets is
            // written, and Load later returns that file as empty.
            roomProfile.CalibrationData = calibrationData;
            var jsonFormat = JsonConvert.SerializeObject(roomProfile);
            File.WriteAllText(FilePath, jsonFormat);
            _logger.Info("calibration data written to file " + FilePath);
        }

        public void UpdatePriorityPreset(int preset)
        {
            // Unlike Load, this keeps a list with several priority presets, so those extra flags
            // can be cleared.
            List<PresetZoneMapping> presetZoneList = LoadStoredMappings();

            PresetZoneMapping priorityPreset = presetZoneList.FirstOrDefault(p => p.IsPriorityPreset);
            // Example: presets 1 (priority) and 2 with preset 2 clears both flags, flags 2 and
            // saves; with preset 1 nothing is written.
            if (priorityPreset != null)
            {
                // Already the only priority preset, so nothing is rewritten.
                if(priorityPreset.Id == preset && presetZoneList.Count(p => p.IsPriorityPreset) == 1)
                    return;

                // Clear current priority presets
                presetZoneList.ForEach(p => p.IsPriorityPreset = false);
            }

            // Find or create new preset
            var newPriorityPreset = presetZoneList.SingleOrDefault(p => p.Id == preset);
            if (newPriorityPreset == null)
            {
                // SingleOrDefault throws InvalidOperationException if two mappings share the id;
                // an id with no mapping gets a new empty one appended.
                newPriorityPreset = CreateEmptyPreset(preset);
                presetZoneList.Add(newPriorityPreset);
            }

            // Set new priority preset
            newPriorityPreset.IsPriorityPreset = true;
            Save(presetZoneList);
        }

        public void RemovePriorityPreset()
        {
            List<PresetZoneMapping> presetZoneList = LoadStoredMappings();

            presetZoneList.ForEach(p => p.IsPriorityPreset = false);

            Save(presetZoneList);
        }

        /// <summary>
        /// The mappings as stored, more than one priority preset included, for a change that is
        /// saved back; unlike Load, a profile that cannot be read throws, as in Save.
        /// </summary>
        private List<PresetZoneMapping> LoadStoredMappings()
        {
            try
            {
                using var reader = new StreamReader(FilePath);
                // The null-forgiving operator performs no check: a null profile throws
                // NullReferenceException, and the catch turns it into the same
                // CalibrationException as a missing file.
                return JsonConvert.DeserializeObject<RoomProfile>(reader.ReadToEnd())!.CalibrationData;
            }
            catch
            {
                _logger.Error("Room profile is not found. " + FilePath);
                throw new CalibrationException("Room profile is not found.");
            }
        }

        /// <summary>
        /// Used when a preset becomes priority before any mapping exists for it, so it is stored
        /// without azimuth samples.
        /// </summary>
        private PresetZoneMapping CreateEmptyPreset(int preset)
        {
            return new PresetZoneMapping
            {
                Id = preset,
                AzimuthData = new List<int>(),
                MinAzimuthBoundary = -1,
                MaxAzimuthBoundary = -1
            };
        }
    }
}
