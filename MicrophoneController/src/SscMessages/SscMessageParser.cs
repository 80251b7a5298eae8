/*
 * Reads the JSON replies of a Fenlanix controller with Newtonsoft.Json.Linq. The keys it reads
 * come from the RootAddress attributes of message types, through GetRootAddress, so changing an
 * attribute changes which key is looked up. The Parse methods throw SscMessageException when a key
 * is missing or its content cannot be converted. The Is methods return false when the shape does
 * not match. In both kinds, text that is not a JSON object still throws from JObject.Parse. The
 * priority parsers only check structure and return nothing.
 */
using System;
using System.Reflection;
using MicrophoneController.Model;
using Newtonsoft.Json.Linq;

namespace MicrophoneController.SscMessages
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   SscMessageParser.cs
    //
    // @brief  Messages to be sent as JSON tree over TCP to Fenlanix microphone controller
    //
    #endregion    
    public static class SscMessageParser
    {
        // --------------------------------------------------------------------
        //  API methods
        // --------------------------------------------------------------------
        
        public static Beam ParseSscBeamResponse(string response)
        {
            // JObject.Parse throws JsonReaderException for invalid JSON or for a top-level value
            // that is not an object.
            var jToken = JObject.Parse(response);

            string address = GetRootAddress(typeof(Beam));
            
            var rootJToken = jToken[address];

            if (rootJToken == null)
            {
                throw new SscMessageException("SSC message response was invalid");
            }

            var beamToken = rootJToken["beam"];
            if (beamToken == null)
            {
                throw new SscMessageException("SSC message response inner body does not have correct address for Beam");
            }

            try
            {
                // Any conversion failure is rethrown as SscMessageException, so callers need to
                // catch only that one type.
                return beamToken.ToObject<Beam>();
            }
            catch (Exception)
            {
                throw new SscMessageException("SSC message response inner body content could not be interpreted as Beam");
            }
        }
        
        public static InputPeakLevel ParseSscPeakResponse(string response)
        {
            var jToken = JObject.Parse(response);

            string address = GetRootAddress(typeof(InputPeakLevel));
            
            var rootJToken = jToken[address];

            if (rootJToken == null)
            {
                throw new SscMessageException("SSC message response was invalid");
            }

            // The peak level is read under the fixed child key "in1".
            var peakToken = rootJToken["in1"];
            if (peakToken == null)
            {
                throw new SscMessageException("SSC message response inner body does not have correct address for InputPeakLevel");
            }

            try
            {
                return peakToken.ToObject<InputPeakLevel>();
            }
            catch (Exception)
            {
                throw new SscMessageException("SSC message response inner body content could not be interpreted as InputPeakLevel");
            }
        }

        /// <summary>
        /// Returns true only for an "osc"/"state" error whose body, after its error code, holds
        /// under "subscribe" and T's lowercased type name an azimuth or elevation entry with code
        /// 310 and desc "subscription terminates". Any other shape returns false, except invalid
        /// JSON.
        /// </summary>
        public static bool IsSscSubscriptionTerminationResponse<T>(string response)
        {
            var jToken = JObject.Parse(response);

            //{"osc":{"state":{"error":[201,{"subscribe":{"beam":{"azimuth":[310,{"address":"/audio/beamsteering","desc":"subscription terminates"}]}}}]}}}

            var oscToken = jToken["osc"];

            if (oscToken == null)
            {
                return false;
            }

            // The null-conditional returns false when "state" is missing, instead of throwing.
            var errorToken = oscToken["state"]?["error"];

            if (errorToken == null)
            {
                return false;
            }

            // Element 0 is the error code and element 1 the body, as in the sample above.
            var errorRootToken = errorToken.SelectToken("[1].subscribe");

            if (errorRootToken == null)
            {
                return false;
            }

            // The key is T's type name in lowercase; for example, T = Beam reads "beam".
            var beamToken = errorRootToken[(typeof(T).Name.ToLower())];

            if (beamToken == null)
            {
                return false;
            }

            // Azimuth is checked first, and elevation is looked at only when azimuth is missing.
            var propertyToken = beamToken["azimuth"];

            if (propertyToken == null)
            {
                propertyToken = beamToken["elevation"];

                if (propertyToken == null)
                {
                    return false;
                }
            }

            // The entry is indexed as an array. If it is not an array whose first element converts
            // to an int, this line throws instead of returning false.
            var errorId = propertyToken[0].ToObject<int>();

            if (errorId != 310)
            {
                return false;
            }

            var messageToken = propertyToken[1]?["desc"];

            if (messageToken == null)
            {
                return false;
            }

            var message = messageToken.ToObject<string>();

            // The comparison is exact and case-sensitive.
            if (message != "subscription terminates")
            {
                return false;
            }

            return true;
        }

        public static bool IsPingResponseMessage(string response)
        {
            var jToken = JObject.Parse(response);

            string address = GetRootAddress(typeof(Ping));
            
            var rootJToken = jToken[address];

            if (rootJToken == null)
            {
                return false;
            }

            var pingToken = rootJToken[typeof(Ping).Name.ToLower()];

            if (pingToken == null)
            {
                return false;
            }

            // This equals "no child values and IsEmpty". It is true when the ping value is null,
            // an empty string, [] or {}. For example, "ping": null gives true and "ping": [1]
            // gives false.
            return !(pingToken.HasValues || !IsEmpty(pingToken));
        }

        public static bool IsBeamMessage(string response)
        {
            var jToken = JObject.Parse(response);

            string address = GetRootAddress(typeof(Beam));
            
            var rootJToken = jToken[address];

            if (rootJToken == null)
            {
                return false;
            }

            var beamToken = rootJToken["beam"];


            if (beamToken == null)
            {
                return false;
            }

            // A beam key that holds neither azimuth nor elevation, such as the empty beam in a
            // subscription confirmation, does not count as a beam message.
            if (beamToken["azimuth"] == null && beamToken["elevation"] == null)
            {
                return false;
            }

            return true;
        }

        public static bool IsPeakMessage(string response)
        {
            var jToken = JObject.Parse(response);

            string address = GetRootAddress(typeof(InputPeakLevel));
            
            var rootJToken = jToken[address];

            if (rootJToken == null)
            {
                return false;
            }

            var peakToken = rootJToken["in1"];


            if (peakToken == null)
            {
                return false;
            }

            // The "in1" key must hold a "peak" entry.
            if (peakToken["peak"] == null)
            {
                return false;
            }

            return true;
        }

        public static bool IsBeamSubscriptionConfirmationResponse(string packet)
        {
            try
            {
                // A confirmation is a well-formed subscription reply whose Beam has neither
                // azimuth nor elevation. Any exception during parsing, including a null result
                // being dereferenced, gives false.
                Beam msg = ParseSscSubscriptionResponse<Beam>(packet);
                
                if (msg.Azimuth.HasValue || msg.Elevation.HasValue)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsSscSourceDetectionResponseMessage(string response)
        {
            var jObject = JObject.Parse(response);

            string audioAddress = GetRootAddress(typeof(SscAudioMessage));
            string sourceDetectionAddress = GetRootAddress(typeof(SscSourceDetectionMessage));

            var audioRootToken = jObject[audioAddress];

            if (audioRootToken == null)
            {
                return false;
            }

            // The source detection key is looked up nested under the audio key, not at the top
            // level.
            var sourceDetectionRootToken = audioRootToken[sourceDetectionAddress];
            
            if (sourceDetectionRootToken == null)
            {
                return false;
            }

            // Only the presence of "threshold" is checked; its value can be anything.
            return sourceDetectionRootToken["threshold"] != null;
        }

        private static string GetRootAddress(Type type)
        {
            // Throws when no RootAddress attribute is found, so every type passed here must carry
            // one.
            var attribute = CustomAttributeExtensions.GetCustomAttribute(type, typeof(RootAddressAttribute), true);

            if (attribute == null)
            {
                throw new SscMessageException("Could not find RootAddress attribute");
            }
            
            return ((RootAddressAttribute)attribute).RootAddress;
        }

        private static bool IsEmpty(JToken token)
        {
            // Null, an empty string, an empty array or an empty object count as empty; 0, false or
            // a space do not.
            return token is { Type: JTokenType.Array, HasValues: false } or { Type: JTokenType.Object, HasValues: false }
                || (token.Type == JTokenType.String && token.ToString() == string.Empty)
                || token.Type == JTokenType.Null;
        }

        /// <summary>
        /// Expects {"osc":{"state":{"subscribe":[{"&lt;root&gt;":{"&lt;lowercased T&gt;":...}}]}}}.
        /// Each missing level throws SscMessageException with its own message.
        /// </summary>
        private static T ParseSscSubscriptionResponse<T>(string response)
        {
            var jToken = JObject.Parse(response);

            string address = GetRootAddress(typeof(T));

            var oscToken = jToken["osc"];

            if (oscToken == null)
            {
                throw new SscMessageException("SSC message response was invalid: no root osc address");
            }
            
            var stateToken = oscToken["state"];

            if (stateToken == null)
            {
                throw new SscMessageException("SSC message response was invalid: no state address");
            }
            
            var subscribeToken = stateToken["subscribe"];

            if (subscribeToken == null)
            {
                throw new SscMessageException("SSC message response was invalid: no subscribe address");
            }

            // Only the first element of "subscribe" is read. If "subscribe" is an object rather
            // than an array, this index throws.
            var specificRootToken = subscribeToken[0]?[address];

            if (specificRootToken == null)
            {
                throw new SscMessageException($"SSC message response was invalid: no root address {address}");
            }
            
            var token = specificRootToken[(typeof(T).Name.ToLower())];

            if (token == null)
            {
                throw new SscMessageException($"SSC message response inner body does not have correct address for {typeof(T).Name}");
            }

            try
            {
                return token.ToObject<T>();
            }
            catch (Exception)
            {
                throw new SscMessageException($"SSC message response inner body content could not be interpreted as {typeof(T).Name}");
            }
        }

        /// <summary>
        /// Under the audio and priority keys, checks three entries in order: zones must be [[4
        /// ints]], active must be [bool] and weights must be [decimal]. The first failure throws.
        /// The values themselves are not returned.
        /// </summary>
        public static void ParseSscPriorityZoneMessage(string responseMessage)
        {
            var jToken = ParseSscPriorityMessage(responseMessage);

            string zonesAddress = GetRootAddress(typeof(SscPriorityZoneMessage));
            
            var zonesToken = jToken[zonesAddress];
            
            if (zonesToken == null)
            {
                throw new SscMessageException("SSC message response was invalid: no " + zonesAddress + " address");
            }
            
            try
            {
                // For example, [[0,0,-90,90]] passes, while [[1,2,3]] fails. The length-check
                // exception is caught by the catch below, so a wrong shape and wrong types both
                // surface with the "could not be interpreted" message.
                var zone = zonesToken.ToObject<int[][]>();

                if (zone.Length != 1 || zone[0].Length != 4)
                {
                    throw new SscMessageException("SSC message " + zonesAddress + 
                                                  " content was not an array of an array of 4 integers");
                }
            }
            catch (Exception)
            {
                throw new SscMessageException("SSC message " + zonesAddress +
                                              " content could not be interpreted as an integer array");
            }
            
            // Active is checked after zones and before weights.
            ParseSscPriorityActiveContent(jToken);

            string weightsAddress = GetRootAddress(typeof(SscPriorityWeightsMessage));

            if (jToken[weightsAddress] == null)
            {
                throw new SscMessageException("SSC message response was invalid: no " + weightsAddress + " address");
            }
            
            try
            {
                // The null-forgiving operator relies on the null check just above.
                var weight = jToken[weightsAddress]!.ToObject<decimal[]>();

                if (weight.Length != 1)
                {
                    throw new SscMessageException("SSC message " + weightsAddress +
                                                  " content was not an array of 1 decimal");
                }
            }
            catch (Exception)
            {
                throw new SscMessageException("SSC message " + weightsAddress +
                                              " content could not be interpreted as a decimal array");
            }
        }

        public static void ParseSscPriorityZoneActiveMessage(string responseMessage)
        {
            var jToken = ParseSscPriorityMessage(responseMessage);

            ParseSscPriorityActiveContent(jToken);
        }

        /// <summary>
        /// Shared by both priority parsers. The active entry must convert to an array holding
        /// exactly one bool, and a wrong length is reported through the same catch as a wrong type.
        /// </summary>
        private static void ParseSscPriorityActiveContent(JToken priorityContent)
        {
            string activeAddress = GetRootAddress(typeof(SscPriorityActiveMessage));
            
            var activeToken = priorityContent[activeAddress];

            if (activeToken == null)
            {
                throw new SscMessageException("SSC message response was invalid: no " + activeAddress + " address");
            }
            
            try
            {
                var active = activeToken.ToObject<bool[]>();

                if (active.Length != 1)
                {
                    throw new SscMessageException("SSC message " + activeAddress +
                                                  " content was not an array of 1 bool");
                }
            }
            catch (Exception)
            {
                throw new SscMessageException("SSC message " + activeAddress +
                                              " content could not be interpreted as a bool array");
            }
        }

        /// <summary>
        /// Parses the JSON, then walks down through the audio root key to the priority key. It
        /// returns the object that holds the zones, active and weights keys. A missing level throws
        /// SscMessageException that names the missing key.
        /// </summary>
        private static JToken ParseSscPriorityMessage(string responseMessage)
        {
            var message = JObject.Parse(responseMessage);

            string priorityRootAddress = GetRootAddress(typeof(SscAudioMessage));

            var priorityRootToken = message[priorityRootAddress];

            if (priorityRootToken == null)
            {
                throw new SscMessageException("SSC message response was invalid: no root " + priorityRootAddress + " address");
            }

            string priorityAddress = GetRootAddress(typeof(SscPriorityMessage));
            
            var priorityContent = priorityRootToken[priorityAddress];

            if (priorityContent == null)
            {
                throw new SscMessageException("SSC message response was invalid: no " + priorityAddress + " address");
            }

            return priorityContent;
        }
    }
}
