/*
 * Tests the web API layer: logins, forced logins and password changes kept in the settings file;
 * room-profile files managed by SettingsHelper; configuration changes that reach both the engine
 * and the profile file; migration of legacy settings; and the controllers' token filter, input
 * checks and status actions. SettingsFileTests give each test a fresh copy of the shipped settings
 * file in a temp folder and point SettingsHelper's static paths at it. WebApiTests read the
 * shipped file without changing it or run over an EngineRig.
 */
using CameraAudioTrackingDtos;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using TrackingEngineWebApi;
using TrackingEngineWebApi.Controllers;
using TrackingEngineWebApi.Helpers;
using TrackingEngineWebApi.Services;
using Xunit;

namespace TrackingEngineTests
{
    /// <summary>
    /// SettingsHelper keeps its file paths in static properties, so these tests run one at a time.
    /// </summary>
    [Collection("settings files")]
    public class SettingsFileTests : IDisposable
    {
        private readonly TempFolder _folder = new();
        private readonly string _settingsPath;

        public SettingsFileTests()
        {
            // xUnit builds a new instance per test, so every test starts from an unchanged copy
            // and never writes to the shipped file.
            _settingsPath = _folder.File("appsettings.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), _settingsPath);
            SettingsHelper.SettingsFilePath = _settingsPath;
            // Both directories are paths inside the folder that do not exist yet.
            SettingsHelper.RoomProfileDirectory = _folder.File("profile");
            SettingsHelper.MapFileDirectory = _folder.File("map");
        }

        public void Dispose() => _folder.Dispose();

        /// <summary>
        /// Rereads the file on every call, so a new Authenticator sees whatever earlier calls wrote
        /// to disk.
        /// </summary>
        private IConfiguration Settings() => new ConfigurationBuilder().AddJsonFile(_settingsPath).Build();

        private static Credential User(string name, string password) => new() { UserName = name, Password = password };

        [Fact]
        public void LoginForcedLoginAndAPasswordChangeThatOutlivesARestart()
        {
            var authenticator = new Authenticator(Settings());
            var first = authenticator.Login(User("administrator", "Administrator1"), false);
            // A second non-forced administrator login is refused while the first session is live.
            var refused = Assert.Throws<TrackingEngineAuthenticationException>(() => authenticator.Login(User("administrator", "Administrator1"), false));
            // Forcing the login replaces the first session, so the first token then validates as
            // Unauthorized.
            var second = authenticator.Login(User("administrator", "Administrator1"), true);
            // The logged-in administrator changes the operator's password; the current password
            // given is the administrator's own.
            authenticator.ChangePassword(new PasswordChangeDetails { UserName = "operator", CurrentPassword = "Administrator1", NewPassword = "Operator9" });

            Assert.Equal(TrackingEngineAuthenticationErrorCode.ForcedLogoutOfAdministratorIsRequired, refused.ErrorCode);
            Assert.Equal(AuthorizationType.Unauthorized, authenticator.ValidateAuthorizationToken(first));
            Assert.Equal(AuthorizationType.Administrator, authenticator.ValidateAuthorizationToken(second));

            // A fresh Authenticator over the same file refuses the old operator password and
            // accepts the new one, so the change reached the file.
            var restarted = new Authenticator(Settings());
            Assert.Equal(TrackingEngineAuthenticationErrorCode.IncorrectPassword,
                Assert.Throws<TrackingEngineAuthenticationException>(() => restarted.Login(User("operator", "Operator1"), false)).ErrorCode);
            Assert.Equal(AuthorizationType.Operator, restarted.ValidateAuthorizationToken(restarted.Login(User("operator", "Operator9"), false)));
        }

        [Fact]
        public void RefusalsCarryTheirCodes()
        {
            var authenticator = new Authenticator(Settings());
            TrackingEngineAuthenticationErrorCode Refusal(Action action) => Assert.Throws<TrackingEngineAuthenticationException>(action).ErrorCode;

            // With nobody logged in, a password change is refused.
            Assert.Equal(TrackingEngineAuthenticationErrorCode.Unauthorized, Refusal(() => authenticator.ChangePassword(new PasswordChangeDetails { UserName = "operator" })));
            Assert.Equal(TrackingEngineAuthenticationErrorCode.UserNotFound, Refusal(() => authenticator.Login(User("guest", "Operator1"), false)));
            // Passwords are compared case-sensitively.
            Assert.Equal(TrackingEngineAuthenticationErrorCode.IncorrectPassword, Refusal(() => authenticator.Login(User("operator", "operator1"), false)));

            var token = authenticator.Login(User("operator", "Operator1"), false);
            // A live operator session blocks a non-forced administrator login with its own code.
            Assert.Equal(TrackingEngineAuthenticationErrorCode.ForcedLogoutOfOperatorIsRequired, Refusal(() => authenticator.Login(User("administrator", "Administrator1"), false)));
            // An operator cannot change the administrator's password.
            Assert.Equal(TrackingEngineAuthenticationErrorCode.Unauthorized, Refusal(() => authenticator.ChangePassword(new PasswordChangeDetails { UserName = "administrator", CurrentPassword = "Operator1", NewPassword = "x" })));
            authenticator.Logout();
            // Logout invalidates the token it issued.
            Assert.Equal(AuthorizationType.Unauthorized, authenticator.ValidateAuthorizationToken(token));

            authenticator.Login(User("administrator", "Administrator1"), false);
            // An operator cannot force out a logged-in administrator.
            Assert.Equal(TrackingEngineAuthenticationErrorCode.Unauthorized, Refusal(() => authenticator.Login(User("operator", "Operator1"), true)));

            // With a 1 ms session lifetime, the administrator session has lapsed after 20 ms, so
            // the operator gets in without forcing.
            var expiring = new Authenticator(Settings(), TimeSpan.FromMilliseconds(1));
            expiring.Login(User("administrator", "Administrator1"), false);
            Thread.Sleep(20);
            expiring.Login(User("operator", "Operator1"), false);
            Assert.Equal(AuthorizationType.Operator, expiring.CurrentAuthorizationType);
        }

        [Fact]
        public void ProfilesAreCreatedEditedWithRenameAndDeleted()
        {
            var helper = new SettingsHelper();
            RoomProfile Profile(string name) => new() { Name = name, MicrophoneModel = "ShureMXA920", MicrophoneIpAddress = "127.0.0.1", CameraIpAddress = "127.0.0.1" };
            Setup Edit(string name) => new() { ProfileName = name, MicrophoneType = MicrophoneTypeModel.ShureMXA920, MicIpAddress = "127.0.0.1", CameraIpAddress = "localhost" };

            helper.CreateRoomProfile(Profile("Room A"));
            helper.CreateRoomProfile(Profile("Room B"));
            // A duplicate name on create throws exactly Exception, which Assert.Throws requires.
            Assert.Throws<Exception>(() => helper.CreateRoomProfile(Profile("Room A")));
            // Renames Room A to Room C and changes its camera address in one call.
            helper.EditRoomProfile(Edit("Room C"), "Room A");

            // Sorted, because the order the names come back in is not asserted.
            Assert.Equal(new[] { "Room B", "Room C" }, helper.GetRoomProfileNames().Order());
            Assert.Equal(("Room C", "localhost"), (helper.GetRoomProfile("Room C").Name, helper.GetRoomProfile("Room C").CameraIpAddress));
            // Renaming onto an existing profile is refused with DuplicateProfileName.
            Assert.Equal(RoomProfileErrorCode.DuplicateProfileName, Assert.Throws<RoomProfileException>(() => helper.EditRoomProfile(Edit("Room B"), "Room C")).ErrorCode);

            helper.DeleteRoomProfile("Room C");
            Assert.Equal(new[] { "Room B" }, helper.GetRoomProfileNames());
            Assert.Equal(RoomProfileErrorCode.FileNotFound, Assert.Throws<RoomProfileException>(() => helper.GetRoomProfile("Room C")).ErrorCode);
            // A name that climbs out of the profile directory is refused.
            Assert.Throws<RoomProfileException>(() => SettingsHelper.CreateRoomProfilePath("../Room D"));
        }

        [Fact]
        public void ConfigurationChangesReachTheEngineAndTheProfileFile()
        {
            var microphone = new MicrophoneClient();
            using var rig = new EngineRig(new MicrophoneFactory(microphone));
            // Points profile storage at the rig's folder so the controller rewrites the rig's
            // profile file.
            SettingsHelper.RoomProfileDirectory = rig.Folder.Path;
            var controller = new ConfigurationController(rig.Engine);

            // Delay is given in seconds and stored in milliseconds: 1.5 becomes 1500.
            controller.SetConfiguration(new Configuration
            {
                Delay = 1.5, Speed = 60, AudioThreshold = AudioThresholdLevel.Loud, PriorityPresetThreshold = PriorityPresetThresholdLevel.Max,
                AudioPeakSilenceThreshold = -50, SilenceDuration = 4
            });
            // Only SilenceDuration is set here; the stored values show the other fields from the
            // first call are kept.
            controller.SetConfiguration(new Configuration { SilenceDuration = 6 });

            var stored = rig.Folder.ReadProfile(rig.ProfilePath);
            Assert.Equal((1500, 60, AudioThresholdLevel.Loud, PriorityPresetThresholdLevel.Max, -50, 6),
                (stored.CameraDelay, stored.CameraSpeed, stored.MicrophoneAudioThreshold, stored.PriorityPresetThreshold, stored.AudioPeakSilenceThreshold, stored.SilenceDuration));
            var read = controller.GetConfiguration();
            Assert.Equal((1.5, 60, AudioThresholdLevel.Loud, PriorityPresetThresholdLevel.Max, -50, 6),
                (read.Delay, read.Speed, read.AudioThreshold, read.PriorityPresetThreshold, read.AudioPeakSilenceThreshold, read.SilenceDuration));
            // The audio threshold also reaches the microphone.
            Assert.Contains("threshold Loud", microphone.Calls);
        }

        [Fact]
        public void LegacyMappingFileAndSettingsBecomeTheDefaultProfile()
        {
            // Adds the flat legacy keys to the settings copy.
            var legacy = JObject.Parse(File.ReadAllText(_settingsPath));
            foreach (var (key, value) in new[] { ("CameraIpAddress", "127.0.0.1"), ("MicrophoneIpAddress", "127.0.0.1"), ("CameraDelay", "1000"),
                         ("CameraSpeed", "70"), ("MicrophoneAudioThreshold", "Quiet"), ("MainPresetThreshold", "60"),
                         ("PriorityPresetThreshold", "Low"), ("AudioPeakSilenceThreshold", "-50"), ("SilenceDuration", "5") })
                legacy[key] = value;
            File.WriteAllText(_settingsPath, legacy.ToString());
            Directory.CreateDirectory(SettingsHelper.MapFileDirectory);
            // A legacy mapping file holding one zone.
            File.WriteAllText(Path.Combine(SettingsHelper.MapFileDirectory, "mapTracking.json"), "[{\"Id\":2,\"MinAzimuthBoundary\":80,\"MaxAzimuthBoundary\":100}]");
            var helper = new SettingsHelper();

            helper.MigrateMappingFileToRoomProfile();
            helper.DeleteMappingFileDirectory();

            var profile = helper.GetRoomProfile("Default Profile");
            // The migrated profile gets the expected model string even though the legacy settings
            // name none, and every legacy value is carried over.
            Assert.Equal(("FenlanixTeamConnectCeiling2", "127.0.0.1", "127.0.0.1", 1000, 70, AudioThresholdLevel.Quiet, 60, PriorityPresetThresholdLevel.Low, -50, 5),
                (profile.MicrophoneModel, profile.MicrophoneIpAddress, profile.CameraIpAddress, profile.CameraDelay, profile.CameraSpeed,
                    profile.MicrophoneAudioThreshold, profile.MainPresetThreshold, profile.PriorityPresetThreshold, profile.AudioPeakSilenceThreshold, profile.SilenceDuration));
            Assert.Equal((2, 80, 100), (profile.CalibrationData.Single().Id, profile.CalibrationData.Single().MinAzimuthBoundary, profile.CalibrationData.Single().MaxAzimuthBoundary));
            var settings = JObject.Parse(File.ReadAllText(_settingsPath));
            // Afterwards the settings point at the new profile file, the legacy keys are gone, the
            // users remain and the map directory is deleted.
            Assert.Equal(SettingsHelper.CreateRoomProfilePath("Default Profile"), (string)settings["PresetZoneMappingFilePath"]!);
            Assert.Null(settings["CameraIpAddress"]);
            Assert.Null(settings["SilenceDuration"]);
            Assert.NotNull(settings["Users"]?["operator"]);
            Assert.False(Directory.Exists(SettingsHelper.MapFileDirectory));
        }
    }

    public class WebApiTests
    {
        [Fact]
        public void TheFilterRefusesAMissingTokenAndAnOperatorOnAdministratorActions()
        {
            // Reads the shipped settings without changing them.
            var authenticator = new Authenticator(new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build());
            var filter = new ValidationFilterAttribute(authenticator);
            // The filter needs only the controllers' types and method metadata, so null
            // dependencies are enough.
            var setup = new SetupController(null, null, null, null);
            var calibration = new CalibrationController(null, null, null);
            IActionResult? Filter(string? authorization, object controller, string action)
            {
                var http = new DefaultHttpContext();
                if (authorization != null) http.Request.Headers.Authorization = authorization;
                var descriptor = new ControllerActionDescriptor { MethodInfo = controller.GetType().GetMethod(action)! };
                // A minimal executing context; a null Result afterwards means the action was
                // allowed through.
                var context = new ActionExecutingContext(new ActionContext(http, new RouteData(), descriptor), new List<IFilterMetadata>(), new Dictionary<string, object?>(), controller);
                filter.OnActionExecuting(context);
                return context.Result;
            }

            var operatorToken = "Bearer " + authenticator.Login(new Credential { UserName = "operator", Password = "Operator1" }, false);

            // A missing header and an unknown token are both refused.
            Assert.IsType<UnauthorizedObjectResult>(Filter(null, setup, nameof(SetupController.GetSetup)));
            Assert.IsType<UnauthorizedObjectResult>(Filter("Bearer 0123456789", setup, nameof(SetupController.GetSetup)));
            // An operator may read the setup but is refused profile creation and calibration.
            Assert.Null(Filter(operatorToken, setup, nameof(SetupController.GetSetup)));
            Assert.IsType<UnauthorizedObjectResult>(Filter(operatorToken, setup, nameof(SetupController.CreateRoomProfile)));
            Assert.IsType<UnauthorizedObjectResult>(Filter(operatorToken, calibration, nameof(CalibrationController.GetPresets)));
        }

        [Fact]
        public void SetupRefusesBadProfileNamesAndAddresses()
        {
            // Input checks reject a request before any dependency is used, so nulls are enough
            // here too.
            var controller = new SetupController(null, null, null, null);
            object Refusal(string name, string camera, string microphone) => Assert.IsType<BadRequestObjectResult>(controller.CreateRoomProfile(
                new Setup { ProfileName = name, CameraIpAddress = camera, MicIpAddress = microphone, MicrophoneType = MicrophoneTypeModel.ShureMXA920 })).Value!;

            // Empty names, leading or trailing spaces, and slash, colon and asterisk are all
            // refused.
            foreach (var name in new[] { "", " Room", "Room ", "Room/1", "Room:1", "Room*" })
                Assert.Equal("Profile name is invalid", Refusal(name, "127.0.0.1", "127.0.0.1"));
            // A camera host name such as camera.local is accepted, while an out-of-range
            // microphone address is not.
            Assert.Equal("Microphone IP address is invalid. Please try again", Refusal("Room", "camera.local", "127.0.0.300"));
            Assert.Equal("Camera IP address is invalid. Please try again", Refusal("Room", "bad host", "127.0.0.1"));
            // A microphone host name is refused, and with both fields bad a combined message is
            // returned.
            Assert.Equal("Both camera and microphone IP addresses are invalid. Please try again", Refusal("Room", "bad host", "microphone"));
        }

        [Fact]
        public void StatusControllerStartsAndStopsTracking()
        {
            var microphone = new MicrophoneClient();
            using var rig = new EngineRig(new MicrophoneFactory(microphone));
            var controller = new StatusController(rig.Engine, rig.CameraClient);

            Assert.IsType<OkObjectResult>(controller.StartTracking());
            Assert.Equal(CameraTrackingStatus.Active, controller.GetStatus().TrackingStatus);
            // Initialising the camera stops tracking and posts to /initialise.
            controller.InitialiseCamera();
            Assert.Equal(CameraTrackingStatus.Inactive, controller.GetStatus().TrackingStatus);

            rig.Camera.Failure = new HttpRequestException("connection refused");
            // A camera failure on start answers NotFound with this message and leaves the status
            // NotConnected.
            Assert.Equal("Camera IP Address is invalid", Assert.IsType<NotFoundObjectResult>(controller.StartTracking()).Value);
            Assert.Equal(CameraTrackingStatus.NotConnected, controller.GetStatus().TrackingStatus);
            // Exactly one subscribe and one unsubscribe: the failed start never subscribes again.
            Assert.Equal(new[] { "subscribe", "unsubscribe" }, microphone.Calls.Where(c => c.EndsWith("subscribe")));
            Assert.Contains("POST http://127.0.0.1/initialise", rig.Camera.Requests);
        }
    }
}
