/*
 * Starts the tracking web service. It can tie its own lifetime to a tray process, chooses the web
 * root and settings locations by environment, registers MVC, Swagger, SignalR, CORS and the
 * tracking, camera, microphone and calibration services, and then builds the request pipeline.
 * Before serving, it brings the room profile setup up to date: it fills PresetZoneMappingFilePath
 * from the profile folder, or has SettingsHelper migrate the old map folder into a profile, and
 * then deletes the old folder. It reloads configuration so later readers see that rewrite, starts
 * the tracking engine and runs the host until shutdown. Failures in migration or engine start are
 * only logged and do not stop the host.
 */
using System.Diagnostics;
using TrackingEngineWebApi.Services;
using TrackingEngineBizApi;
using CameraController;
using CalibrationApi;
using TrackingEngineWebApi.Helpers;
using TrackingEngineWebApi.Hubs;
using Microsoft.OpenApi.Models;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NLog;
using NLog.Web;
using MicrophoneController.NetworkAdapters;
using MicrophoneController;

namespace TrackingEngineWebApi
{
    public class Program
    {
        /// <summary>
        /// The tray process being watched. It stays null when no /trayAppPid= argument was given.
        /// </summary>
        private static Process _trayApplicationProcess;
        /// <summary>
        /// Built in a static initializer, so logging is configured from the NLog section of
        /// appsettings before Main runs.
        /// </summary>
        private static Logger _logger = LogManager.Setup().LoadConfigurationFromAppSettings().GetCurrentClassLogger();

        public static void Main(string[] args)
        {
            // Looks for an argument like /trayAppPid=1234. The first argument containing that text
            // is used.
            var trayLaunchArg = args.FirstOrDefault(a => a.Contains("/trayAppPid="));

            if (trayLaunchArg != null)
            {
                // Splitting "/trayAppPid=1234" on the marker gives "" and "1234", so index 1 holds
                // the PID text. int.Parse throws on non-numeric text, and GetProcessById throws
                // when no such process exists; either one ends startup.
                string processId = trayLaunchArg.Split("/trayAppPid=")[1];
                int pid = int.Parse(processId);

                // When tray application gets killed, kill the camera audio tracking app as well
                _trayApplicationProcess = Process.GetProcessById(pid);
                // Exited is raised only once EnableRaisingEvents is true.
                _trayApplicationProcess.EnableRaisingEvents = true;
                _trayApplicationProcess.Exited += _trayApplicationProcess_Exited;
            }

            WebApplicationOptions options;

            // The environment variable is read directly because the builder does not exist yet. In
            // Development the default web root is kept.
            if (Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == Environments.Development)
            {
                options = new WebApplicationOptions
                {
                    Args = args,
                };
            }
            else
            {
                // Outside Development, the built web UI is served from the
                // CameraAudioTrackingWebApp folder beside the executable.
                string wwwrootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @".\CameraAudioTrackingWebApp");
                options = new WebApplicationOptions
                {
                    Args = args,
                    WebRootPath = wwwrootPath
                };
            }

            var builder = WebApplication.CreateBuilder(options);

            // In Production, the settings file, the room profiles and the old map files live under
            // the machine-wide application data folder; other environments keep SettingsHelper's
            // defaults. This must run before AddJsonFile below, which reads SettingsFilePath.
            if (builder.Environment.IsProduction())
            {
                SettingsHelper.SettingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Selnevel\PTZ Camera Audio Tracker", "appsettings.json");
                SettingsHelper.RoomProfileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Selnevel\PTZ Camera Audio Tracker\profile");
                SettingsHelper.MapFileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Selnevel\PTZ Camera Audio Tracker\map");
            }

            builder.Services.AddControllers().AddJsonOptions(options =>
            {
                // Enums are sent and read as names, so AuthorizationType.Operator appears in JSON
                // as "Operator".
                options.JsonSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            });

            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen();
            builder.Services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo
                {
                    Title = "Tracking Engine Web API",
                    Version = "v1"
                });
                // Declares an HTTP bearer scheme named token. The requirement below applies it to
                // every operation, so Swagger requests carry the session token in the
                // Authorization header.
                c.AddSecurityDefinition("token", new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.Http,
                    BearerFormat = "JWT",
                    Scheme = "Bearer",
                    In = ParameterLocation.Header,
                    Name = HeaderNames.Authorization
                });

                c.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                    {
                        new OpenApiSecurityScheme {
                            Reference = new OpenApiReference{
                                Type = ReferenceType.SecurityScheme,
                                Id = "token"
                            }
                        },
                        Array.Empty<string>()
                    }
                });
            });

            builder.Services.AddSignalR();

            builder.Services.AddCors(options =>
            {
                // Both policies allow any origin, header and method. Only allowAll is applied
                // below.
                options.AddPolicy("allowAll",
                    policy =>
                    {
                        policy
                            .AllowAnyOrigin()
                            .AllowAnyHeader()
                            .AllowAnyMethod();
                    });
                options.AddPolicy("allConnection",
                    policy =>
                    {
                        policy
                            .AllowAnyOrigin()
                            .AllowAnyHeader()
                            .AllowAnyMethod();
                    });
            });

            // Scoped, so each request gets its own filter instance. All of them share the
            // singleton Authenticator and therefore one login session for the whole service.
            builder.Services.AddScoped<ValidationFilterAttribute>();
            builder.Services.AddSingleton<IAuthenticator, Authenticator>();
            // Singleton, so the engine started below is the same instance that controllers
            // receive.
            builder.Services.AddSingleton<ITrackingEngine, TrackingEngine>();
            builder.Services.AddSingleton<ICameraControllerClient, SelnevelPtzCameraClient>();
            builder.Services.AddSingleton<IFenlanixMicrophoneControllerClient, FenlanixMicrophoneControllerClient>();
            builder.Services.AddSingleton<IShureMicrophoneControllerClient, ShureMicrophoneControllerClient>();
            // The TryAdd forms register a service only if its type has not been registered
            // already.
            builder.Services.TryAddTransient<IPresetZoneMappingFileLoader, PresetZoneMappingFileLoader>();
            builder.Services.AddTransient<ITrackingAlgorithm, TrackingAlgorithm>();
            builder.Services.TryAddTransient<HttpClient>();
            builder.Services.TryAddTransient<IUdpClientFactory, UdpClientFactory>();
            builder.Services.TryAddTransient<ITcpClientFactory, TcpClientFactory>();
            builder.Services.TryAddTransient<IMicrophoneControllerFactory, MicrophoneControllerFactory>();
            builder.Services.TryAddSingleton<ICalibration, Calibration>();
            builder.Services.TryAddSingleton<ISettingsHelper, SettingsHelper>();

            // With optional set to false, a missing settings file stops startup with an exception.
            // reloadOnChange reloads the values when the file is edited later.
            builder.Configuration.AddJsonFile(SettingsHelper.SettingsFilePath, optional: false, reloadOnChange: true);

            var app = builder.Build();

            if (app.Environment.IsDevelopment())
            {
                app.UseSwagger();
                app.UseSwaggerUI();
            }
            else
            {
                // HTTPS redirection is turned on only when EnableHttpsRedirection parses as true.
                // A missing or unparseable value leaves it off.
                if (bool.TryParse(app.Configuration["EnableHttpsRedirection"], out bool isHttpsEnabled) && isHttpsEnabled)
                {
                    app.UseHttpsRedirection();
                }

                // UseDefaultFiles maps / to index.html and must come before UseStaticFiles to take
                // effect. The fallback sends index.html for any unmatched route, so the
                // single-page UI can handle its own paths.
                app.UseDefaultFiles();
                app.MapFallbackToFile("index.html");
                app.UseStaticFiles(new StaticFileOptions
                {
                    OnPrepareResponse = context =>
                    {
                        //Fixes intermittent caching issue. Web UI serving index.html containing old hash names
                        context.Context.Response.Headers.Append(HeaderNames.CacheControl, "public, max-age=0, no-store, no-cache, must-revalidate");
                    }
                });
            }

            // Applies the any-origin policy to every endpoint, including the hub.
            app.UseCors("allowAll");

            app.UseAuthorization();
            app.MapControllers();

            // SignalR endpoint for calibration clients.
            app.MapHub<CalibrationHub>("/CalibrationHub");

            try
            {
                var settingsHelper = app.Services.GetService<ISettingsHelper>();

                // If the room profile folder exists, the old map folder is simply removed. Before
                // that, PresetZoneMappingFilePath is filled from the profile folder when the
                // setting is blank.
                if (Directory.Exists(SettingsHelper.RoomProfileDirectory))
                {
                    var presetZoneMappingFilePath = app.Configuration["PresetZoneMappingFilePath"];

                    if (string.IsNullOrWhiteSpace(presetZoneMappingFilePath))
                    {
                        UpdateRoomProfileInConfigFile();
                    }
                    settingsHelper.DeleteMappingFileDirectory();
                }
                else if (Directory.Exists(SettingsHelper.MapFileDirectory))
                {
                    _logger.Info($"Migrating {SettingsHelper.MapFileDirectory}\\mapTracking.json into a room profile.");
                    settingsHelper.MigrateMappingFileToRoomProfile();
                    UpdateRoomProfileInConfigFile();
                    settingsHelper.DeleteMappingFileDirectory();
                }
            }
            catch (Exception ex)
            {
                // Migration errors are logged and startup continues with whatever settings are in
                // place.
                _logger.Error(ex);
            }

            // The settings file may have been rewritten above; the engine must see it as it is now.
            ((IConfigurationRoot)app.Configuration).Reload();

            try
            {
                _logger.Info("Camera audio tracking app has started");
                // A failure to start the engine is only logged, and the web host still runs.
                var trackingEngine = app.Services.GetService<ITrackingEngine>();
                trackingEngine.Start();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // Blocking call until the app shuts down
            app.Run();

            // Reached only after the host has shut down.
            _logger.Info("Camera audio tracking app has stopped");
        }

        /// <summary>
        /// Runs when the watched tray process ends. Killing the current process ends the service at
        /// once, without a graceful host shutdown, so the stopped message in Main is not logged.
        /// </summary>
        private static void _trayApplicationProcess_Exited(object sender, EventArgs e)
        {
            _logger.Error("Tray application has terminated. Camera audio tracking app will now terminate.");
            Process currentProcess = Process.GetCurrentProcess();
            currentProcess.Kill();
        }

        /// <summary>
        /// Points PresetZoneMappingFilePath at the first file returned from the room profile
        /// folder. When the folder has no files, nothing is written. It uses its own SettingsHelper
        /// instance rather than the registered one.
        /// </summary>
        private static void UpdateRoomProfileInConfigFile()
        {
            // only one room profile to be stored at a time
            var roomProfilesPath = Directory.GetFiles(SettingsHelper.RoomProfileDirectory);
            if (roomProfilesPath.Length > 0)
            {
                var keyValuesToBeUpdated = new (string key, string value)[] {
                ("PresetZoneMappingFilePath", roomProfilesPath[0])
            };

                var settingsHelper = new SettingsHelper();
                settingsHelper.UpdateAppSetting(keyValuesToBeUpdated);
            }
        }
    }
}
