/*
 * Keeps the tracking engine's settings on disk, in appsettings.json beside the executable and in
 * one JSON room-profile file per profile name under a "profile" folder. Every appsettings update
 * reads the whole file, edits the parsed object and writes it all back, indented. Profile methods
 * turn a name into a file path through CreateRoomProfilePath, which rejects names that resolve
 * outside the profile folder. A migration reads calibration data from "map/mapTracking.json" and
 * the flat camera and microphone keys in appsettings. It builds a "Default Profile" from them,
 * points PresetZoneMappingFilePath at that profile and then removes the flat keys.
 */
namespace TrackingEngineWebApi.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using CameraAudioTrackingDtos;
    using NLog;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Keeps no instance state, so every instance reads and writes the same files through the
    /// static directory paths.
    /// </summary>
    public class SettingsHelper : ISettingsHelper
    {
        /// <summary>
        /// Flat top-level appsettings keys. MigrateMappingFileToRoomProfile copies them into a
        /// profile and then deletes them from appsettings.
        /// </summary>
        private const string CameraIpAddressKey = "CameraIpAddress";
        private const string MicIpAddressKey = "MicrophoneIpAddress";
        private const string CameraDelayKey = "CameraDelay";
        private const string CameraSpeedKey = "CameraSpeed";

        // Microphone Audio Threshold
        private const string MicrophoneAudioThresholdKey = "MicrophoneAudioThreshold";

        // Main preset Threshold
        private const string MainPresetThresholdKey = "MainPresetThreshold";

        // Priority Preset Threshold
        private const string PriorityPresetThresholdKey = "PriorityPresetThreshold";

        // Audio Peak Silence Threshold
        private const string AudioPeakSilenceThresholdKey = "AudioPeakSilenceThreshold";

        private const string SilenceDurationKey = "SilenceDuration";

        /// <summary>
        /// One logger shared by all instances; it records profile saves, edits and read failures.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        static SettingsHelper()
        {
            // Defaults are based on AppContext.BaseDirectory rather than the working directory, so
            // the files are found wherever the process is started from.
            SettingsFilePath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            RoomProfileDirectory = Path.Combine(AppContext.BaseDirectory, "profile");
            MapFileDirectory = Path.Combine(AppContext.BaseDirectory, "map");
        }

        /// <summary>
        /// Public static setters let callers redirect all three locations, and the change affects
        /// every instance at once.
        /// </summary>
        public static string SettingsFilePath { get; set; }

        public static string RoomProfileDirectory { get; set; }

        public static string MapFileDirectory { get; set; }

        /// <summary>
        /// Each pair is set as a top-level property, overwriting a same-named one or adding it. The
        /// value is always stored as a JSON string, so ("CameraSpeed", "5") writes "5", not 5. With
        /// duplicate keys the last pair wins, and an empty array still rewrites the file indented.
        /// </summary>
        public void UpdateAppSetting((string, string)[] settings)
        {
            string json = File.ReadAllText(SettingsFilePath);
            // The untyped parse yields a JObject for an object document, which the dynamic indexer
            // assignments below rely on.
            dynamic jsonObj = JsonConvert.DeserializeObject(json);

            foreach ((string, string) setting in settings)
            {
                jsonObj[setting.Item1] = setting.Item2;
            }

            string output = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
            File.WriteAllText(SettingsFilePath, output);
        }

        /// <summary>
        /// Changes one property inside an existing group and keeps the group's other properties. If
        /// the group is absent, the indexer yields null and the assignment below fails at run time.
        /// </summary>
        public void UpdateAppSetting(string groupName, (string, string) updatedSetting)
        {
            string json = File.ReadAllText(SettingsFilePath);
            dynamic jsonObj = JsonConvert.DeserializeObject(json);

            var settingsGroupObj = jsonObj[groupName];
            settingsGroupObj[updatedSetting.Item1] = updatedSetting.Item2;

            string output = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
            File.WriteAllText(SettingsFilePath, output);
        }

        /// <summary>
        /// Replaces the whole group with a new object built from the pairs, so any property of the
        /// old group that is not listed is dropped. A missing group is simply added.
        /// </summary>
        public void UpdateAppSetting(string groupName, (string, string)[] settings)
        {
            string json = File.ReadAllText(SettingsFilePath);
            dynamic jsonObj = JsonConvert.DeserializeObject(json);

            JObject newsettingsGroupObj = new JObject();
            foreach ((string, string) setting in settings)
            {
                newsettingsGroupObj[setting.Item1] = setting.Item2;
            }

            jsonObj[groupName] = newsettingsGroupObj;

            string output = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
            File.WriteAllText(SettingsFilePath, output);
        }

        /// <summary>
        /// JObject.Remove returns false for an absent name, so keys that are not present are
        /// skipped without error.
        /// </summary>
        public void DeleteAppSettingProperty(List<string> settings)
        {
            string json = File.ReadAllText(SettingsFilePath);
            dynamic jsonObj = JsonConvert.DeserializeObject(json);

            foreach (string setting in settings)
            {
                jsonObj.Remove(setting);
            }

            var output = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
            File.WriteAllText(SettingsFilePath, output);
        }

        public void CreateRoomProfile(RoomProfile profile)
        {
            // The profile folder is created on demand, so the first profile can be saved on a
            // fresh install.
            if (!Directory.Exists(SettingsHelper.RoomProfileDirectory))
            {
                Directory.CreateDirectory(SettingsHelper.RoomProfileDirectory);
            }

            // Throws RoomProfileException before anything is written if the name would escape the
            // profile folder.
            string profilePath = SettingsHelper.CreateRoomProfilePath(profile.Name);
            // Refuses to overwrite; editing an existing profile goes through UpdateRoomProfile or
            // EditRoomProfile instead.
            if (File.Exists(profilePath))
            {
                throw new Exception("A room profile with same profile name already exists!");
            }

            string jsonObject = JsonConvert.SerializeObject(profile);
            _logger.Info($"Saving room profile to path {profilePath}");
            File.WriteAllText(profilePath, jsonObject);
        }

        /// <summary>
        /// Merges a Configuration into a stored profile. Each null field in config keeps the stored
        /// value, and MainPresetThreshold, the name, the addresses and the calibration data are
        /// never changed here.
        /// </summary>
        public void UpdateRoomProfile(string profileName, Configuration config)
        {
            string profilePath = SettingsHelper.CreateRoomProfilePath(profileName);
            if (!File.Exists(profilePath))
            {
                throw new Exception($"Profile {profileName} does not exist");
            }

            RoomProfile profile;
            try
            {
                using StreamReader r = new StreamReader(profilePath);
                string json = r.ReadToEnd();
                profile = JsonConvert.DeserializeObject<RoomProfile>(json);
            }
            catch
            {
                // Any open or parse failure is rethrown as a plain Exception without the original
                // error.
                throw new Exception($"Cannot read profile {profileName}");
            }

            profile.AudioPeakSilenceThreshold = config.AudioPeakSilenceThreshold ?? profile.AudioPeakSilenceThreshold;
            // Delay is multiplied by 1000 before storage, so a Delay of 2 is stored as 2000. A
            // null Delay makes the product null, and the stored CameraDelay is kept.
            profile.CameraDelay = (int)(config.Delay * 1000 ?? profile.CameraDelay);
            profile.CameraSpeed = config.Speed ?? profile.CameraSpeed;
            profile.MicrophoneAudioThreshold = config.AudioThreshold ?? profile.MicrophoneAudioThreshold;
            profile.PriorityPresetThreshold = config.PriorityPresetThreshold ?? profile.PriorityPresetThreshold;
            profile.SilenceDuration = config.SilenceDuration ?? profile.SilenceDuration;
            string output = JsonConvert.SerializeObject(profile);
            File.WriteAllText(profilePath, output);
        }

        /// <summary>
        /// Lists the file names of the *.json files in the profile folder without the extension, so
        /// "Default Profile.json" gives "Default Profile". Throws when the folder does not exist.
        /// </summary>
        public List<string> GetRoomProfileNames()
        {
            if (!Directory.Exists(RoomProfileDirectory))
            {
                throw new Exception("Profile directory does not exist");
            }

            DirectoryInfo roomProfileDirectoryInfo = new DirectoryInfo(RoomProfileDirectory);
            FileInfo[] profileInfos = roomProfileDirectoryInfo.GetFiles("*.json");
            // Split returns the text around each ".json", and element 0 is the part before the
            // first one.
            return profileInfos.Select((fileInfo) => fileInfo.Name.Split(".json"))
                    .Select((filename) => filename[0])
                    .ToList();
        }

        /// <summary>
        /// Returns an empty list when the map folder or mapTracking.json is missing, or when the
        /// file holds JSON null. Content that cannot be read or parsed throws.
        /// </summary>
        public List<PresetZoneMapping> GetCalibrationDataFromMappingFile()
        {
            List<PresetZoneMapping> calibrationData = new List<PresetZoneMapping>();
            if (Directory.Exists(MapFileDirectory))
            {
                string mapFilePath = Path.Combine(MapFileDirectory, "mapTracking.json");
                if (File.Exists(mapFilePath))
                {
                    try
                    {
                        using StreamReader r = new StreamReader(mapFilePath);
                        string json = r.ReadToEnd();
                        calibrationData = JsonConvert.DeserializeObject<List<PresetZoneMapping>>(json) ?? new List<PresetZoneMapping>();
                    }
                    catch
                    {
                        throw new Exception("Cannot read mapping file for migration");
                    }
                }
            }

            return calibrationData;
        }

        /// <summary>
        /// Only when mapTracking.json is present does it delete the whole map folder recursively,
        /// including any other files inside it.
        /// </summary>
        public void DeleteMappingFileDirectory()
        {
            if (Directory.Exists(MapFileDirectory))
            {
                string mapFilePath = Path.Combine(MapFileDirectory, "mapTracking.json");
                if (File.Exists(mapFilePath))
                {
                    Directory.Delete(MapFileDirectory, true);
                }
            }
        }

        /// <summary>
        /// Steps run in this order. The calibration list is read first, so an unreadable mapping
        /// file stops the migration before anything is written. CreateRoomProfile throws if
        /// "Default Profile" already exists, which stops a second run before appsettings is
        /// changed.
        /// </summary>
        public void MigrateMappingFileToRoomProfile()
        {
            List<PresetZoneMapping> calibrationData = GetCalibrationDataFromMappingFile();

            if (!Directory.Exists(RoomProfileDirectory))
            {
                Directory.CreateDirectory(RoomProfileDirectory);
            }
            string json = File.ReadAllText(SettingsFilePath);
            dynamic jsonObj = JsonConvert.DeserializeObject(json);

            // If either key is missing, the value is null and ToString below throws, aborting the
            // migration before any file is written.
            var cameraIpAddress = jsonObj[CameraIpAddressKey];
            var micIpAddress = jsonObj[MicIpAddressKey];

            RoomProfile roomProfile = new RoomProfile()
            {
                Name = "Default Profile",
                CameraIpAddress = cameraIpAddress.ToString(),
                MicrophoneIpAddress = micIpAddress.ToString(),
                MicrophoneModel = MicrophoneTypeModel.FenlanixTeamConnectCeiling2.ToString(),
                CalibrationData = calibrationData
            };
            // Copies the optional numeric and enum settings. Keys that are missing or cannot be
            // parsed leave the RoomProfile defaults in place.
            ParseAppSettingsConfig(jsonObj, roomProfile);
            CreateRoomProfile(roomProfile);

            // Built directly rather than with CreateRoomProfilePath, which gives the same path for
            // this fixed name.
            string roomProfileFilepath = Path.Combine(RoomProfileDirectory, $"{roomProfile.Name}.json");
            (string, string)[] updatedFile = { ("PresetZoneMappingFilePath", roomProfileFilepath) };
            // This update and the deletion below are separate read-write cycles. The second one
            // reads the file the first wrote, so PresetZoneMappingFilePath survives. The map
            // folder itself is left for DeleteMappingFileDirectory.
            this.UpdateAppSetting(updatedFile);

            List<string> propertiesToDelete = new List<string>() { CameraIpAddressKey,
                MicIpAddressKey,
                CameraDelayKey,
                CameraSpeedKey,
                MicrophoneAudioThresholdKey,
                MainPresetThresholdKey,
                PriorityPresetThresholdKey,
                AudioPeakSilenceThresholdKey,
                SilenceDurationKey };
            this.DeleteAppSettingProperty(propertiesToDelete);
        }

        /// <summary>
        /// File.Delete raises no error for an absent file as long as the profile folder exists. The
        /// name is still checked by CreateRoomProfilePath.
        /// </summary>
        public void DeleteRoomProfile(string roomProfileName)
        {
            string roomProfileFilepath = CreateRoomProfilePath(roomProfileName);
            File.Delete(roomProfileFilepath);
        }

        /// <summary>
        /// Renames and re-addresses a profile. GetRoomProfile runs first, so a missing or invalid
        /// profile fails before any name check.
        /// </summary>
        public void EditRoomProfile(Setup updatedSetup, string originalFilename)
        {
            _logger.Info($"Editing room profile: {originalFilename}");

            string filepath = CreateRoomProfilePath(originalFilename);
            RoomProfile roomProfile = GetRoomProfile(originalFilename);

            List<string> profileNames = GetRoomProfileNames();
            // The profile's own current name is removed from the list, so keeping the same name is
            // not reported as a duplicate.
            profileNames.Remove(originalFilename);

            // List.Contains compares names exactly, including letter case.
            if (profileNames.Contains(updatedSetup.ProfileName))
            {
                _logger.Error($"Unable to save changes in profile due to duplicated profile name: {updatedSetup.ProfileName}");
                throw new RoomProfileException(RoomProfileErrorCode.DuplicateProfileName, $"Unable to save changes in profile due to duplicated profile name");
            }

            roomProfile.Name = updatedSetup.ProfileName;
            roomProfile.CameraIpAddress = updatedSetup.CameraIpAddress;
            roomProfile.MicrophoneIpAddress = updatedSetup.MicIpAddress;

            // The new content is written under the old file name first and only then moved to the
            // new name.
            string output = JsonConvert.SerializeObject(roomProfile);
            File.WriteAllText(filepath, output);
            RenameRoomProfileFileName(originalFilename, updatedSetup.ProfileName);
            _logger.Info($"Successfully edited room profile: {originalFilename}");
        }

        /// <summary>
        /// Reports failures through RoomProfileException: FileNotFound when the file is absent, and
        /// FileCannotBeRead for any read, parse or validation failure.
        /// </summary>
        public RoomProfile GetRoomProfile(string roomProfileName)
        {
            _logger.Info($"Getting profile contents: {roomProfileName}");
            string profilePath = CreateRoomProfilePath(roomProfileName);
            if (!File.Exists(profilePath))
            {
                _logger.Error($"Profile {roomProfileName} does not exist");
                throw new RoomProfileException(RoomProfileErrorCode.FileNotFound, $"Profile {roomProfileName} does not exist");
            }
            RoomProfile profile;
            try
            {
                using StreamReader r = new StreamReader(profilePath);
                string json = r.ReadToEnd();
                profile = JsonConvert.DeserializeObject<RoomProfile>(json);

                // A null result or a profile missing a required field is thrown into the catch
                // below, so it is reported the same way as unreadable JSON.
                if (profile is null || !CheckRoomProfileIsValid(profile))
                {
                    throw new Exception();
                }
            }
            catch
            {
                _logger.Error($"Cannot read profile {roomProfileName}");
                throw new RoomProfileException(RoomProfileErrorCode.FileCannotBeRead, $"Cannot read profile {roomProfileName}");
            }

            return profile;
        }

        /// <summary>
        /// Thin wrapper over File.Exists that callers can reach through the interface.
        /// </summary>
        public bool DoesFileExist(string filepath)
        {
            return File.Exists(filepath);
        }

        /// <summary>
        /// A profile counts as valid only when its name, camera address, microphone address and
        /// microphone model are all non-empty. Numeric settings and calibration data are not
        /// checked.
        /// </summary>
        private static bool CheckRoomProfileIsValid(RoomProfile roomProfile)
        {
            return !string.IsNullOrEmpty(roomProfile.Name)
                && !string.IsNullOrEmpty(roomProfile.CameraIpAddress)
                && !string.IsNullOrEmpty(roomProfile.MicrophoneIpAddress)
                && !string.IsNullOrEmpty(roomProfile.MicrophoneModel);
        }

        /// <summary>
        /// Resolves the base folder and candidate file to absolute paths and requires the file to
        /// lie inside the base. For example, "../x" resolves outside it and throws, while "Room A"
        /// passes.
        /// </summary>
        public static string CreateRoomProfilePath(string profileName)
        {
            // An empty or null directory falls back to the current directory.
            string baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(RoomProfileDirectory) ? "." : RoomProfileDirectory);
            // The trailing separator stops a sibling such as "profile2" from passing the prefix
            // check against "profile".
            if (!Path.EndsInDirectorySeparator(baseDirectory))
            {
                baseDirectory += Path.DirectorySeparatorChar;
            }

            string fullProfilePath = Path.GetFullPath(Path.Combine(baseDirectory, $"{profileName}.json"));
            if (!fullProfilePath.StartsWith(baseDirectory, StringComparison.Ordinal))
            {
                throw new RoomProfileException(RoomProfileErrorCode.UnknownRoomProfileError, $"Invalid profile name {profileName}");
            }

            // Returns the unnormalised combination, which stays relative if RoomProfileDirectory
            // is relative. The absolute form is used only for the check.
            return Path.Combine(RoomProfileDirectory, $"{profileName}.json");
        }

        /// <summary>
        /// Each key has its own try block, so a missing key (a null value whose ToString throws) or
        /// an unparseable value skips only that field. For example, CameraDelay "abc" fails
        /// TryParse and the profile default remains.
        /// </summary>
        private static void ParseAppSettingsConfig(dynamic appSettings, RoomProfile roomProfile)
        {
            try
            {
                // The stored value is copied as-is, with no seconds-to-milliseconds scaling as in
                // UpdateRoomProfile.
                if (int.TryParse(appSettings[CameraDelayKey].ToString(), out int result))
                {
                    roomProfile.CameraDelay = result;
                }
            }
            catch
            {
                // do nothing
            }

            try
            {
                if (int.TryParse(appSettings[CameraSpeedKey].ToString(), out int result))
                {
                    roomProfile.CameraSpeed = result;
                }
            }
            catch
            {
                // do nothing
            }

            try
            {
                // Enum.TryParse accepts either a member name or its numeric text.
                if (Enum.TryParse(appSettings[MicrophoneAudioThresholdKey].ToString(), out AudioThresholdLevel result))
                {
                    roomProfile.MicrophoneAudioThreshold = result;
                }
            }
            catch
            {
                // do nothing
            }

            try
            {
                if (int.TryParse(appSettings[MainPresetThresholdKey].ToString(), out int result))
                {
                    roomProfile.MainPresetThreshold = result;
                }
            }
            catch
            {
                // do nothing
            }

            try
            {
                if (Enum.TryParse(appSettings[PriorityPresetThresholdKey].ToString(), out PriorityPresetThresholdLevel result))
                {
                    roomProfile.PriorityPresetThreshold = result;
                }
            }
            catch
            {
                // do nothing
            }

            try
            {
                if (int.TryParse(appSettings[AudioPeakSilenceThresholdKey].ToString(), out int result))
                {
                    roomProfile.AudioPeakSilenceThreshold = result;
                }
            }
            catch
            {
                // do nothing
            }

            try
            {
                if (int.TryParse(appSettings[SilenceDurationKey].ToString(), out int result))
                {
                    roomProfile.SilenceDuration = result;
                }
            }
            catch
            {
                // do nothing
            }

        }


        /// <summary>
        /// Both names go through CreateRoomProfilePath, so an out-of-folder target is rejected
        /// before the move.
        /// </summary>
        private static void RenameRoomProfileFileName(string originalFilename, string updatedFilename)
        {
            string originalFilepath = CreateRoomProfilePath(originalFilename);
            string updatedFilepath = CreateRoomProfilePath(updatedFilename);
            try
            {
                // File.Move fails if the target already exists or the source is missing. Any
                // failure is rethrown as UnknownRoomProfileError with the original message.
                File.Move(originalFilepath, updatedFilepath);
            }
            catch (Exception ex)
            {
                throw new RoomProfileException(RoomProfileErrorCode.UnknownRoomProfileError, ex.Message);
            }
        }
    }
}
