using CameraAudioTrackingDtos;
using System.Collections.Generic;

namespace TrackingEngineWebApi
{
    /// <summary>
    /// Failure kinds of room profile file operations, mapped by the controllers to NotFound,
    /// Conflict or a rethrow.
    /// </summary>
    public enum RoomProfileErrorCode
    {
        FileNotFound,
        FileCannotBeRead,
        DuplicateProfileName,
        UnknownRoomProfileError
    }
}

namespace TrackingEngineWebApi.Helpers
{
    /// <summary>
    /// File-based storage of app settings and room profile JSON files used by the web controllers.
    /// </summary>
    public interface ISettingsHelper
    {
        /// <summary>
        /// Overwrite the selected app setting property with specified value.
        /// </summary>
        /// <param name="settings">array of application setting key value pair</param>
        public void UpdateAppSetting((string, string)[] settings);

        /// <summary>
        /// Overwrite the selected app setting property with specified value.
        /// </summary>
        /// <param name="groupName">the property tag of the app setting</param>
        /// <param name="updatedSetting">updated setting key value pair</param>
        public void UpdateAppSetting(string groupName, (string, string) updatedSetting);

        /// <summary>
        /// Overwrite the selected app setting property with specified value.
        /// </summary>
        /// <param name="groupName">the property tag of the app setting</param>
        /// <param name="settings">array of application setting key value pair</param>

        public void UpdateAppSetting(string groupName, (string, string)[] settings);
        /// <summary>
        /// Delete given key in the application setting.
        /// </summary>
        /// <param name="settings">List of application setting setting names</param>
        public void DeleteAppSettingProperty(List<string> settings);

        /// <summary>
        /// Create new dirctory if not exist and create JSON file given Room Profile.
        /// </summary>
        /// <param name="profile">RoomProfile containing the profile info</param>
        public void CreateRoomProfile(RoomProfile profile);

        /// <summary>
        /// Update the Room Profile JSON file with given configuration.
        /// </summary>
        /// <param name="profileName">name of the Room Profile file to update</param>
        /// <param name="config">given configuration</param>
        public void UpdateRoomProfile(string profileName, Configuration config);

        /// <summary>
        /// Get the list of room profile names
        /// </summary>
        /// <returns>list of names</returns>
        public List<string> GetRoomProfileNames();

        /// <summary>
        /// Provide the preset zone mapping from mapping file
        /// </summary>
        /// <returns>list of preset zone mappings</returns>
        public List<PresetZoneMapping> GetCalibrationDataFromMappingFile();

        /// <summary>
        /// Tidy up calibration data directory.
        /// </summary>
        public void DeleteMappingFileDirectory();

        /// <summary>
        /// Migrate the mapping file and config from app setting to room profile
        /// </summary>
        public void MigrateMappingFileToRoomProfile();

        /// <summary>
        /// Remove a room profile given profile name
        /// </summary>
        /// <param name="roomProfileName">Room profile name</param>
        public void DeleteRoomProfile(string roomProfileName);

        /// <summary>
        /// Edit a room profile JSON file with given profile name
        /// </summary>
        /// <param name="updatedSetup">Updated room profile name</param>
        /// <param name="originalFilename">Room profile file name to update</param>
        public void EditRoomProfile(Setup updatedSetup, string originalFilename);

        /// <summary>
        /// Get RoomProfile object given room profile name
        /// </summary>
        /// <param name="roomProfileName">Room profile name</param>
        /// <returns>RoomProfile</returns>
        public RoomProfile GetRoomProfile(string roomProfileName);

        /// <summary>
        /// check if room profile file exist
        /// </summary>
        /// <param name="filepath">room profile file path</param>
        /// <returns>if the file is exist or not</returns>
        public bool DoesFileExist(string filepath);
    }
}
