/*
 * Reads a JSON settings file and pulls the port out of a Kestrel endpoint URL, reporting success
 * in the Try style. Each Try method reads and parses the file again on every call, so nothing is
 * cached between the HTTP and HTTPS lookups.
 */
using System;
using System.Dynamic;
using System.IO;
using Newtonsoft.Json;

namespace TrackingEngineTrayApplication.Configuration
{
    public class ConfigurationReader
    {
        private readonly string _configFilePath;

        public ConfigurationReader(string configFilePath)
        {
            _configFilePath = configFilePath;
        }

        public bool TryGetHttpPort(out int httpPort)
        {
            // Stays -1 whenever the lookup fails, alongside a false return.
            httpPort = -1;

            try
            {
                dynamic config = LoadJsonResourceFromFile(_configFilePath);
                httpPort = (new Uri(((string)config.Kestrel.Endpoints.Http.Url).Replace("*", "wildcard"))).Port;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool TryGetHttpsPort(out int httpsPort)
        {
            httpsPort = -1;

            try
            {
                dynamic config = LoadJsonResourceFromFile(_configFilePath);
                // Same lookup for the HTTPS endpoint; without an explicit port Uri gives 443.
                httpsPort = (new Uri(((string)config.Kestrel.Endpoints.HttpsInlineCertStore.Url).Replace("*", "wildcard"))).Port;

                return true;
            }
            catch
            {
                return false;
            }
        }

        private ExpandoObject LoadJsonResourceFromFile(string filePath)
        {
            // ExpandoObject lets nested JSON objects be walked by dynamic member access; an absent
            // member throws at runtime.
            return JsonConvert.DeserializeObject<ExpandoObject>(File.ReadAllText(filePath));
        }
    }
}
