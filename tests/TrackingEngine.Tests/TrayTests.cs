/*
 * Checks that the tray's configuration reader finds the HTTP port in the shipped settings file and
 * an HTTPS port in a Kestrel endpoint URL, and reports failure for a missing file.
 */
using TrackingEngineTrayApplication.Configuration;
using Xunit;

namespace TrackingEngineTests
{
    public class TrayTests
    {
        [Fact]
        public void TheTrayReadsTheServicePortsFromItsSettingsFile()
        {
            using var folder = new TempFolder();
            var shipped = new ConfigurationReader(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            // The reader is created before its file exists, so it must not need the file at
            // construction.
            var https = new ConfigurationReader(folder.File("https.json"));
            File.WriteAllText(folder.File("https.json"), "{\"Kestrel\":{\"Endpoints\":{\"HttpsInlineCertStore\":{\"Url\":\"https://*:5443\"}}}}");

            Assert.True(shipped.TryGetHttpPort(out var httpPort));
            Assert.Equal(5000, httpPort);
            Assert.False(shipped.TryGetHttpsPort(out _));
            Assert.True(https.TryGetHttpsPort(out var httpsPort));
            Assert.Equal(5443, httpsPort);
            Assert.False(new ConfigurationReader(folder.File("missing.json")).TryGetHttpPort(out _));
        }
    }
}
