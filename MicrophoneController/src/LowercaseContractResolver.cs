/*
 * Makes Newtonsoft.Json use each property name, lowercased with the current culture, as its JSON
 * key.
 */
using Newtonsoft.Json.Serialization;

namespace MicrophoneController
{
    public class LowercaseContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            return propertyName.ToLower();
        }
    }
}
