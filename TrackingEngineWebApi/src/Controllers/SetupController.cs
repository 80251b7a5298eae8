/*
 * Manages room profiles, each of which ties a profile name to camera and microphone addresses and
 * a microphone model, and switches the tracking engine between them. Creating or editing a profile
 * first validates the name, then the address formats, then contacts the microphone and camera. It
 * writes through the settings helper only when all of those pass. Selecting a profile points the
 * app setting and the engine's FilePath at the profile's JSON file, sets the engine's SystemSetup,
 * and then runs UpdateTrackingEngineStatus, which starts and stops the engine once. Deleting the
 * active profile disconnects the engine and blanks the mapping path setting.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using CameraController;
using NLog;
using CameraAudioTrackingDtos;
using TrackingEngineBizApi;
using System.Text.RegularExpressions;
using TrackingEngineWebApi.Services;
using TrackingEngineWebApi.Helpers;
using MicrophoneController;
using Microsoft.AspNetCore.Authorization;

namespace TrackingEngineWebApi.Controllers
{
    [ApiController]
    [Route("/api/[controller]")]
    public class SetupController : Controller
    {
        private readonly ITrackingEngine _trackingEngine;
        private readonly ICameraControllerClient _cameraController;
        private readonly IMicrophoneControllerFactory _microphoneControllerFactory ;
        private readonly ISettingsHelper _settingsHelper;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();


        public SetupController(ITrackingEngine trackingEngine, ICameraControllerClient cameraController, IMicrophoneControllerFactory microphoneControllerFactory, ISettingsHelper settingsHelper)
        {
            _trackingEngine = trackingEngine;
            _cameraController = cameraController;
            _microphoneControllerFactory = microphoneControllerFactory;
            _settingsHelper = settingsHelper;
        }


        [HttpGet]
        [ServiceFilter(typeof(ValidationFilterAttribute))]
        public Setup GetSetup()
        {
            // Returns whatever setup the engine currently holds; the create and select actions
            // below replace it.
            return _trackingEngine.SystemSetup;
        }

        [Route("[action]")]
        [ServiceFilter(typeof(ValidationFilterAttribute))]
        [HttpPost]
        [Administrator]
        public ObjectResult CreateRoomProfile(Setup setup)
        {
            // Checks run from cheapest to most costly: name, then address syntax, then network
            // reachability. A bad name or malformed address therefore never triggers a
            // connectivity test.
            if (IsProfileNameInvalid(setup.ProfileName))
            {
                return BadRequest("Profile name is invalid");
            }

            string errorMsg = CheckIpAddressesFormat(setup.CameraIpAddress, setup.MicIpAddress);
            if (errorMsg != "")
            {
                return BadRequest(errorMsg);
            }

            // The microphone message is passed into the camera check, which appends to it, so both
            // failures can be reported together. The camera is tested even when the microphone
            // check has already failed.
            errorMsg = CheckMicrophoneIpConnectivity(setup.MicIpAddress, setup.MicrophoneType);
            errorMsg = CheckCameraIpConnectivity(setup.CameraIpAddress, errorMsg);

            // Unknown gets past the checks but is never saved; it falls through to the NotFound
            // reply below.
            if (errorMsg == "" && setup.MicrophoneType != MicrophoneTypeModel.Unknown)
            {
                RoomProfile profile = new RoomProfile
                {
                    Name = setup.ProfileName,
                    CameraIpAddress = setup.CameraIpAddress,
                    MicrophoneIpAddress = setup.MicIpAddress,
                    MicrophoneModel = setup.MicrophoneType.ToString()
                };

                try
                {
                    _settingsHelper.CreateRoomProfile(profile);
                }
                catch(Exception ex)
                {
                    // A duplicate name is recognised only by this exact exception message text.
                    // Any other creation failure is logged and answered with a Problem reply,
                    // which is a 500 by default.
                    if(ex.Message == "A room profile with same profile name already exists!")
                    {//if the profile name already exists
                        return Conflict(ex.Message);
                    }
                    else
                    {
                        _logger.Error(ex.Message);
                        return Problem(ex.Message);
                    }
                }

                //after setup room profile, select it. which will load the mapping file of this room profile.
                String roomProfilePath = SettingsHelper.CreateRoomProfilePath(setup.ProfileName);
                (string, string)[] settings = {
                    ("PresetZoneMappingFilePath", roomProfilePath)
                };

                // The new path goes into the app settings as well as onto the running engine, so
                // both record the new profile as the selected one.
                _settingsHelper.UpdateAppSetting(settings);

                _trackingEngine.FilePath = roomProfilePath;
                _trackingEngine.SystemSetup = setup;
                // Status is refreshed last, after the engine has both the new file path and the
                // new setup. An engine error passed on from it is answered as SelectRoomProfile does.
                try
                {
                    UpdateTrackingEngineStatus();
                }
                catch (TrackingEngineException e)
                {
                    _logger.Error("Tracking engine error during CreateRoomProfile: " + e.Message);
                    return Conflict(e.Message);
                }
                return Ok(true);
            }
            _logger.Warn(errorMsg);
            // An empty message here means only that the microphone type was Unknown.
            return NotFound(errorMsg);
        }

        [Route("[action]")]
        [HttpGet]
        [ServiceFilter(typeof(ValidationFilterAttribute))]
        public IActionResult GetRoomProfileNames()
        {
            try
            {
                // Any failure while listing names, of any exception type, becomes a bare 404 with
                // no message.
                List<string> roomProfileNames = _settingsHelper.GetRoomProfileNames();
                return Ok(roomProfileNames);
            }
            catch
            {
                return NotFound();
            }
        }


        [Route("[action]")]
        [HttpPost]
        [ServiceFilter(typeof(ValidationFilterAttribute))]
        public ObjectResult SelectRoomProfile(string roomProfileName)
        {
            try
            {
                // Every missing-file case throws the same text, so a caller cannot tell a missing
                // directory, a name that escapes it, or an absent file apart. The general catch
                // turns each of these into a 404.
                if (!Directory.Exists(SettingsHelper.RoomProfileDirectory))
                {
                    throw new Exception("Room profile does not exist");
                }

                // The name is used as a file stem: "Lab" becomes Lab.json under the profile
                // directory.
                string roomProfileFileName = roomProfileName + ".json";
                string roomProfileFilePath = Path.Combine(SettingsHelper.RoomProfileDirectory, roomProfileFileName);

                // GetFullPath resolves segments such as "..". A name like "../x" therefore
                // resolves outside the profile directory and is refused before any file check.
                if (!IsInsideDirectory(SettingsHelper.RoomProfileDirectory, roomProfileFilePath))
                {
                    throw new Exception("Room profile does not exist");
                }

                if (!_settingsHelper.DoesFileExist(roomProfileFilePath))
                {
                    throw new Exception("Room profile does not exist");
                }

                (string, string)[] settings = {
                    ("PresetZoneMappingFilePath", roomProfileFilePath)
                };

                // The app setting and the engine's FilePath change before the profile is read. If
                // reading or parsing fails below, they already point at the new file while
                // SystemSetup still holds the previous setup.
                _settingsHelper.UpdateAppSetting(settings);


                _trackingEngine.FilePath = roomProfileFilePath;
                RoomProfile roomProfile;
                try
                {
                    // Any read error is replaced by a generic message, and the original exception
                    // is not kept.
                    roomProfile = _settingsHelper.GetRoomProfile(roomProfileName);
                }
                catch
                {
                    throw new Exception("Cannot read room profile");
                }

                Setup setup = new Setup
                {
                    MicIpAddress = roomProfile.MicrophoneIpAddress,
                    CameraIpAddress = roomProfile.CameraIpAddress,
                    MicrophoneType = (MicrophoneTypeModel)Enum.Parse(typeof(MicrophoneTypeModel), roomProfile.MicrophoneModel),
                    ProfileName = roomProfile.Name
                };
                _trackingEngine.SystemSetup = setup;

                // Only a TrackingEngineException reaches the Conflict branch below, and
                // UpdateTrackingEngineStatus passes on just the unloadable-map case.
                UpdateTrackingEngineStatus();
                return Ok(true);
            }
            catch(TrackingEngineException e)
            {
                _logger.Error("Tracking engine error during SelectRoomProfile: " + e.Message);
                return Conflict(e.Message);
            }
            catch (Exception e)
            {
                return NotFound(e.Message);
            }
        }

        [Route("[action]")]
        [HttpDelete]
        [ServiceFilter(typeof(ValidationFilterAttribute))]
        [Administrator]
        public ObjectResult DeleteRoomProfile(string roomProfileName)
        {
            try
            {
                // The file is deleted before the active-profile check. Deleting the profile in use
                // both removes it and detaches the engine, while deleting an inactive one leaves
                // the engine untouched.
                _settingsHelper.DeleteRoomProfile(roomProfileName);

                if (_trackingEngine.SystemSetup.ProfileName == roomProfileName)
                {
                    _trackingEngine.DisconnectFromProfile();

                    (string, string)[] settings = {
                        ("PresetZoneMappingFilePath", "")
                   };

                    // Blanking the path setting keeps the deleted file from remaining the
                    // configured mapping file.
                    _settingsHelper.UpdateAppSetting(settings);
                }

                return Ok(true);
            }
            catch (Exception e)
            {
                return Conflict(e.Message);
            }
        }

        [Route("[action]")]
        [HttpPost]
        [ServiceFilter(typeof(ValidationFilterAttribute))]
        [Administrator]
        public ObjectResult EditRoomProfile(Setup updatedSetup, string originalFilename)
        {
            if (IsProfileNameInvalid(updatedSetup.ProfileName))
            {
                return BadRequest("Profile name is invalid");
            }

            string errorMsg = CheckIpAddressesFormat(updatedSetup.CameraIpAddress, updatedSetup.MicIpAddress);
            if (errorMsg != "")
            {
                return BadRequest(errorMsg);
            }

            errorMsg = CheckMicrophoneIpConnectivity(updatedSetup.MicIpAddress, updatedSetup.MicrophoneType);
            errorMsg = CheckCameraIpConnectivity(updatedSetup.CameraIpAddress, errorMsg);

            if (errorMsg == "" && updatedSetup.MicrophoneType != MicrophoneTypeModel.Unknown)
            {
                try
                {
                    _settingsHelper.EditRoomProfile(updatedSetup, originalFilename);

                    // The engine's current profile name is compared with originalFilename. On a
                    // match, the edited profile is reselected under its possibly new name, which
                    // reloads the setup and status. The ObjectResult from SelectRoomProfile is not
                    // returned, so this action answers Ok(true) either way.
                    if (_trackingEngine.SystemSetup.ProfileName == originalFilename)
                    {
                        SelectRoomProfile(updatedSetup.ProfileName);
                    }

                    return Ok(true);
                }
                catch (RoomProfileException e)
                {
                    _logger.Warn($"Error during EditRoomProfile: {e.ErrorCode} {e.Message}");
                    // FileNotFound maps to 404, and an unreadable file or a duplicate name maps to
                    // 409. The unknown and default cases throw a new Exception that leaves this
                    // method, because the sibling catch below handles only exceptions from the try
                    // block.
                    switch (e.ErrorCode)
                    {
                        case RoomProfileErrorCode.FileNotFound:
                            return NotFound(e.Message);
                        case RoomProfileErrorCode.FileCannotBeRead:
                        case RoomProfileErrorCode.DuplicateProfileName:
                            return Conflict(e.Message);
                        case RoomProfileErrorCode.UnknownRoomProfileError:
                        default:
                            throw new Exception(e.Message);
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure from the edit is logged and answered with a 409.
                    _logger.Error("Unexpected error during EditRoomProfile: " + ex.Message);
                    return new ConflictObjectResult(ex.Message);
                }
            }
            _logger.Warn(errorMsg);
            return NotFound(errorMsg);
        }

        [Route("[action]")]
        [HttpGet]
        [ServiceFilter(typeof(ValidationFilterAttribute))]
        [Administrator]
        public ObjectResult GetRoomProfile(string roomProfileName)
        {
            try
            {
                RoomProfile roomProfile = _settingsHelper.GetRoomProfile(roomProfileName);
                return Ok(roomProfile);
            }
            catch (RoomProfileException e)
            {
                // This is the same mapping as in EditRoomProfile, but without a duplicate-name
                // case. The thrown Exception escapes this method rather than reaching the 400
                // branch below.
                switch (e.ErrorCode)
                {
                    case RoomProfileErrorCode.FileNotFound:
                        return NotFound(e.Message);
                    case RoomProfileErrorCode.FileCannotBeRead:
                        return Conflict(e.Message);
                    case RoomProfileErrorCode.UnknownRoomProfileError:
                    default:
                        throw new Exception(e.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Unexpected error during GetRoomProfile " + roomProfileName + ": " + ex.Message);
                return BadRequest(ex.Message);
            }
        }

        private void UpdateTrackingEngineStatus()
        {
            try
            {
                // Calling Start and then Stop at once runs the engine's start-up against the
                // current FilePath and SystemSetup without leaving tracking on. If Start throws,
                // Stop is skipped.
                _trackingEngine.Start();
                _trackingEngine.Stop();
            }
            catch (TrackingEngineException ex)
            {
                _logger.Warn("Error when starting tracking engine: " + ex.Message);
                // Only an unloadable tracking map is passed on to the caller. Other engine errors
                // and any unexpected exception are just logged, so the profile change still
                // succeeds.
                if (ex.StatusCode == TrackingEngineStatusCode.TrackingMapCannotBeLoaded)
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Unexpected error when starting tracking engine: " + ex.Message);
            }
        }

        private static bool IsInsideDirectory(string baseDirectory, string filePath)
        {
            string basePath = Path.GetFullPath(baseDirectory);
            // Appending the separator stops a sibling path such as "/profiles2/a.json" from
            // passing as inside "/profiles". The prefix test is ordinal, so it is case-sensitive.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(basePath, StringComparison.Ordinal);
        }

        private bool IsProfileNameInvalid(string profileName)
        {
            if (profileName == string.Empty)
            {
                return true;
            }
            // Rejects leading or trailing whitespace: " Lab" trims to a shorter length.
            if (profileName.Length != profileName.Trim().Length)
            {
                return true;
            }
            // The character class matches a double quote, angle brackets, a colon, a backslash, a
            // slash, a question mark, a pipe or an asterisk. None of these may appear, because the
            // name later forms the profile's .json file name.
            Regex regexPattern = new Regex(@"[\""<>:\\\\/?|\*]");
            return regexPattern.IsMatch(profileName);
        }

        private string CheckIpAddressesFormat(string cameraIpAddress, string microphoneIpAddress)
        {
            string errorMsg = "";

            if (Uri.CheckHostName(cameraIpAddress) == UriHostNameType.Unknown)
            {
                try
                {
                    // Parsing the microphone address here only decides which of the two camera
                    // messages applies.
                    IPAddress.Parse(microphoneIpAddress);
                    errorMsg = "Camera IP address is invalid. Please try again";
                }
                catch (FormatException)
                {
                    errorMsg = "Both camera and microphone IP addresses are invalid. Please try again";
                }
            }
            else
            {
                try
                {
                    IPAddress.Parse(microphoneIpAddress);
                }
                catch (FormatException)
                {
                    errorMsg = "Microphone IP address is invalid. Please try again";
                }
            }

            return errorMsg;
        }

        private string CheckMicrophoneIpConnectivity(string microphoneIpAddress, MicrophoneTypeModel microphoneType)
        {
            string errorMsg = "";

            IMicrophoneControllerClient microphoneController =
                    _microphoneControllerFactory.CreateMicrophoneControllerClient(microphoneType);

            // A null client from the factory is reported as an invalid model, and no reachability
            // test runs.
            if (microphoneController == null)
            {
                errorMsg = "Invalid Microphone Model.";
            }
            else
            {
                bool isMicrophoneReachable = microphoneController.TestIpAddress(microphoneIpAddress);

                if (!isMicrophoneReachable)
                {
                    errorMsg = $"Microphone cannot be found at IP address {microphoneIpAddress}.";
                }
            }

            return errorMsg;
        }

        private string CheckCameraIpConnectivity(string cameraIpAddress, string partialErrorMessage)
        {
            string errorMsg = partialErrorMessage;

            CameraControllerStatusCode cameraStatusCode = _cameraController.TestIpAddress(cameraIpAddress);
            if (cameraStatusCode != CameraControllerStatusCode.CameraIpAddressReachable)
            {
                if (partialErrorMessage == "")
                {
                    errorMsg = cameraStatusCode == CameraControllerStatusCode.CameraHasInvalidCertificate ?
                        "Camera has an invalid SSL certificate." : $"Camera cannot be found at IP address {cameraIpAddress}.";
                }
                else
                {
                    errorMsg = cameraStatusCode == CameraControllerStatusCode.CameraHasInvalidCertificate ?
                        partialErrorMessage + " And camera has an invalid SSL certificate." : partialErrorMessage + $" And camera cannot be found at IP address {cameraIpAddress}.";
                }
            }

            return errorMsg;
        }
    }

}
