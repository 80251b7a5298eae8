/*
 * Builds SSC request strings as JSON by nesting ExpandoObjects whose keys come mostly from the
 * RootAddress attribute on message types, then serialising the outermost object with
 * Newtonsoft.Json. Each public method creates its wrapper objects, links them with
 * SetExpandoProperty and passes the top wrapper to SerialiseObject. GetRootAddress is called for
 * every attribute-keyed level and throws SscMessageException when a type lacks the attribute, so
 * every type used here must carry it. The class holds no state, so the methods can be called in
 * any order.
 */
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using System.Dynamic;
using System.Reflection;

namespace MicrophoneController.SscMessages
{
    public static class SscMessageCreator
    {
        /// <summary>
        /// Produces a two-level nesting: the message type's root address, then its runtime type
        /// name, then the message's own serialised properties, for example
        /// {"&lt;root&gt;":{"&lt;TypeName&gt;":{...}}}.
        /// </summary>
        public static string CreateSscMessage(ISscMessage message)
        {
            var rootAddress = GetRootAddress(message.GetType());

            dynamic messageWrapper = new ExpandoObject();
            dynamic messageDetails = new ExpandoObject();

            // The wrapper stores a reference to messageDetails, so filling messageDetails on the
            // next line still shows up in the serialised result.
            SetExpandoProperty(messageWrapper, rootAddress, messageDetails);
            SetExpandoProperty(messageDetails, message.GetType().Name, message);

            return SerialiseObject(messageWrapper);
        }

        public static string CreateSscPingMessage()
        {
            var rootAddress = GetRootAddress(typeof(Ping));

            dynamic messageWrapper = new ExpandoObject();
            dynamic oscWrapper = new ExpandoObject();

            SetExpandoProperty(messageWrapper, rootAddress, oscWrapper);

            // A null value is still written as a key because the serialiser settings keep
            // Newtonsoft's default of including nulls, giving {"<root>":{"Ping":null}} before the
            // contract resolver acts.
            SetExpandoProperty(oscWrapper, typeof(Ping).Name, null);

            return SerialiseObject(messageWrapper);
        }

        public static string CreateSscBeamAndPeakSubscriptionCancellationMessage()
        {
            var cancellationRootAddress = GetRootAddress(typeof(Beam));

            dynamic wrapper = new ExpandoObject();
            dynamic messageWrapper = new ExpandoObject();
            dynamic stateWrapper = new ExpandoObject();

            // The "osc" and "state" levels are literal keys rather than attribute lookups, so they
            // stay fixed whatever the message types declare.
            SetExpandoProperty(wrapper, "osc", messageWrapper);
            SetExpandoProperty(messageWrapper, "state", stateWrapper);

            // Setup a single "Close" SSC message first
            dynamic cancelMessageWrap = new ExpandoObject();

            var cancelSubscription = new SscCancellationMessage();
            var cancelRootAddress = GetRootAddress(cancelSubscription.GetType());

            // The first subscribe entry is keyed by the cancellation message type's own root
            // address.
            SetExpandoProperty(cancelMessageWrap, cancelRootAddress, cancelSubscription);

            dynamic subscribeBeamWrap = new ExpandoObject();
            dynamic beamDetails = new ExpandoObject();

            // The second entry is keyed by Beam's root address and groups the "in1" and "beam"
            // objects as siblings inside it.
            SetExpandoProperty(subscribeBeamWrap, cancellationRootAddress, beamDetails);

            // Now setup a beam cancellation SSC subscription message
            var cancelPeakSubscription = new InputPeakLevel();

            SetExpandoProperty(beamDetails, "in1", cancelPeakSubscription);

            // The subscribe array is built with the cancellation entry first and the beam entry
            // second, and Newtonsoft writes the array elements in that order.
            var subscription = new Beam();

            SetExpandoProperty(beamDetails, "beam", subscription);

            // Send the "SubscribeMany" call with both the Close and Beam messages (the order is important!)
            SetExpandoProperty(stateWrapper, "subscribe", new object[] { cancelMessageWrap, subscribeBeamWrap });

            return SerialiseObject(wrapper);
        }

        public static string CreateSscBeamAndPeakSubscriptionMessage(int min)
        {
            var rootAddress = GetRootAddress(typeof(Beam));

            dynamic wrapper = new ExpandoObject();
            dynamic messageWrapper = new ExpandoObject();
            dynamic stateWrapper = new ExpandoObject();

            SetExpandoProperty(wrapper, "osc", messageWrapper);
            SetExpandoProperty(messageWrapper, "state", stateWrapper);

            // Setup a single "Close" SSC message first
            dynamic closeMessageWrap = new ExpandoObject();
            dynamic closeBeamWrap = new ExpandoObject();

            // The "#" key carries the subscription option, so min = 50 gives {"#":{"min":50}}
            // inside the entry.
            SetExpandoProperty(closeMessageWrap, "#", closeBeamWrap);
            SetExpandoProperty(closeBeamWrap, "min", min);

            dynamic beamDetails = new ExpandoObject();

            // beamDetails goes into the same closeMessageWrap as "#", so the single subscribe
            // entry holds both the option key and the beam root key together.
            SetExpandoProperty(closeMessageWrap, rootAddress, beamDetails);

            // Now setup a beam subscription SSC subscription message
            var peakSubscription = new InputPeakLevel();

            SetExpandoProperty(beamDetails, "in1", peakSubscription);

            var subscription = new Beam();

            SetExpandoProperty(beamDetails, "beam", subscription);

            // Send the "SubscribeMany" call with both the Close and Beam messages (the order is important!)
            SetExpandoProperty(stateWrapper, "subscribe", new object[] { closeMessageWrap });

            return SerialiseObject(wrapper);
        }

        public static string CreateSscSourceDetectionMessage(SscSourceDetectionMessage message)
        {
            // Both root addresses come from static types, unlike CreateSscMessage, which reads the
            // runtime type, so a subclass's own attribute is ignored here.
            var rootAddress = GetRootAddress(typeof(SscAudioMessage));
            var sourceDetectionAddress = GetRootAddress(typeof(SscSourceDetectionMessage));

            dynamic messageWrapper = new ExpandoObject();
            dynamic sourceDetectionWrapper = new ExpandoObject();

            SetExpandoProperty(messageWrapper, rootAddress, sourceDetectionWrapper);
            SetExpandoProperty(sourceDetectionWrapper, sourceDetectionAddress, message);

            return SerialiseObject(messageWrapper);
        }

        public static string CreateSscPriorityZoneMessage(SscPriorityZoneMessage zoneMessage, SscPriorityActiveMessage activeMessage, SscPriorityWeightsMessage weightsMessage)
        {
            var notificationAudioRoot = GetRootAddress(typeof(SscAudioMessage));
            var notificationPriorityRoot = GetRootAddress(typeof(SscPriorityMessage));
            var notificationZoneRoot = GetRootAddress(zoneMessage.GetType());
            var notificationActiveRoot = GetRootAddress(activeMessage.GetType());
            var notificationWeightsRoot = GetRootAddress(weightsMessage.GetType());

            dynamic messageWrapper = new ExpandoObject();
            dynamic audioWrapper = new ExpandoObject();
            dynamic priorityWrapper = new ExpandoObject();

            SetExpandoProperty(messageWrapper, notificationAudioRoot, audioWrapper);
            SetExpandoProperty(audioWrapper, notificationPriorityRoot, priorityWrapper);
            // The zone is sent as an array holding one four-element array ordered elevation min,
            // elevation max, azimuth min, azimuth max; for example 0, 90, -45, 45 becomes
            // [[0,90,-45,45]].
            SetExpandoProperty(priorityWrapper, notificationZoneRoot, new int[][] { new int[] { zoneMessage.ElevationMin, zoneMessage.ElevationMax, zoneMessage.AzimuthMin, zoneMessage.AzimuthMax } });
            // Active and weights are wrapped in single-element arrays and sit beside the zone
            // under the same priority object, keyed by their runtime types' root addresses.
            SetExpandoProperty(priorityWrapper, notificationActiveRoot, new bool[] { activeMessage.Active });
            SetExpandoProperty(priorityWrapper, notificationWeightsRoot, new decimal[] { weightsMessage.Weights });


            return SerialiseObject(messageWrapper);
        }

        /// <summary>
        /// Follows the same audio and priority path as the full zone message but carries only the
        /// active flag, leaving zone and weights out of the request.
        /// </summary>
        public static string CreateSscPriorityZoneActiveMessage(SscPriorityActiveMessage activeMessage)
        {
            var notificationAudioRoot = GetRootAddress(typeof(SscAudioMessage));
            var notificationPriorityRoot = GetRootAddress(typeof(SscPriorityMessage));
            var notificationActiveRoot = GetRootAddress(activeMessage.GetType());

            dynamic messageWrapper = new ExpandoObject();
            dynamic audioWrapper = new ExpandoObject();
            dynamic priorityWrapper = new ExpandoObject();

            SetExpandoProperty(messageWrapper, notificationAudioRoot, audioWrapper);
            SetExpandoProperty(audioWrapper, notificationPriorityRoot, priorityWrapper);
            SetExpandoProperty(priorityWrapper, notificationActiveRoot, new bool[] { activeMessage.Active });

            return SerialiseObject(messageWrapper);
        }

        private static void SetExpandoProperty(ExpandoObject wrapperObject, string propertyName, object value)
        {
            // Casting to IDictionary allows keys chosen at runtime, and the indexer replaces an
            // existing key instead of throwing as Add would.
            var dictionaryCollection = (IDictionary<string, object>)wrapperObject;
            dictionaryCollection[propertyName] = value;
        }

        private static string SerialiseObject(ExpandoObject target)
        {
            // A fresh settings object is built on each call and only the contract resolver is set,
            // so other options such as null handling and formatting keep Newtonsoft's defaults.
            JsonSerializerSettings serialiserSettings = new();
            serialiserSettings.ContractResolver = new LowercaseContractResolver();

            return JsonConvert.SerializeObject(target, serialiserSettings);
        }

        private static string GetRootAddress(Type type)
        {
            // Passing true also finds an attribute declared on a base class, so a derived message
            // type without its own attribute inherits its parent's root address.
            var rootAddressAttribute = Attribute.GetCustomAttribute(type, typeof(RootAddressAttribute), true);

            if (rootAddressAttribute is null)
                throw new SscMessageException("Could not find RootAddress attribute");

            return ((RootAddressAttribute)rootAddressAttribute).RootAddress;
        }
    }
}
