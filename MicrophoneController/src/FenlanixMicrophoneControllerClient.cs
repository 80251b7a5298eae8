/*
 * Controls a microphone over UDP port 45 using SSC text messages. The one-shot commands (read
 * beam, test an address, set the threshold, set or clear a priority zone) each create, connect and
 * dispose their own UDP client and wait for one reply. Beam streaming uses a separate long-lived
 * client held in _udpClient, which is handed to a BeamPositionSubscription. The task of that
 * subscription is kept so that unsubscribing can cancel it and wait for it. Dispose ends any
 * subscription.
 */
using CameraAudioTrackingDtos;
using MicrophoneController.NetworkAdapters;
using MicrophoneController.SscMessages;
using Microsoft.Extensions.Configuration;
using NLog;
using System;
using System.Text;
using System.Threading.Tasks;

namespace MicrophoneController
{
    public class FenlanixMicrophoneControllerClient : IFenlanixMicrophoneControllerClient
    {
        private readonly IUdpClientFactory _udpClientFactory;
        /// <summary>
        /// Used only by the subscription; it is replaced on each subscribe and disposed on
        /// unsubscribe.
        /// </summary>
        private IUdpClient? _udpClient;
        /// <summary>
        /// Its status decides whether a subscription is still running and whether a new one is
        /// allowed.
        /// </summary>
        private Task? _beamPositionSubscriptionTask;
        private BeamPositionSubscription? _beamPositionSubscription;
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        public const int Port = 45;

        public string? IpAddress { get; set; }
        /// <summary>
        /// Read when a subscription is created, so a change applies from the next subscribe.
        /// </summary>
        public int MinInterval { get; set; } = 200;

        /// <summary>
        /// These elevation bounds and the weight below go into every priority zone that is
        /// activated.
        /// </summary>
        public int PriorityZoneElevationMin { get; } = 10;
        public int PriorityZoneElevationMax { get; } = 25;
        public decimal PriorityZoneWeights { get; } = 2.3m;

        public FenlanixMicrophoneControllerClient(IUdpClientFactory udpClientFactory, string ipAddress)
        {
            _udpClientFactory = udpClientFactory;
            IpAddress = ipAddress;
        }

        /// <summary>
        /// Reads the "MicrophoneIpAddress" key; if the key is missing, IpAddress is null.
        /// </summary>
        public FenlanixMicrophoneControllerClient
            (IUdpClientFactory udpClientFactory, IConfiguration config) 
            : this(udpClientFactory, config["MicrophoneIpAddress"])
        {
        }

        private void Send(IUdpClient udpClient, string packet)
        {
            var packetBytes = Encoding.Default.GetBytes(packet);
            udpClient.Send(packetBytes, packetBytes.Length);
        }

        private string Receive(IUdpClient udpClient)
        {
            var response = udpClient.Receive();
            return Encoding.Default.GetString(response);
        }

        /// <summary>
        /// Sends a Beam with no values set as a query and parses the reply. Errors are logged with
        /// the address and rethrown.
        /// </summary>
        public Beam GetBeamPosition()
        {
            using var udpClient = _udpClientFactory.CreateUdpClient();
            try
            {
                udpClient.Connect(IpAddress, Port);
                var packet = SscMessageCreator.CreateSscMessage(new Beam());
                Send(udpClient, packet);
                return SscMessageParser.ParseSscBeamResponse(Receive(udpClient));
            }
            catch (Exception e)
            {
                _logger.Error("Exception when retrieving beam position from " + IpAddress + ": " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends the same beam query to the given address instead of IpAddress. It returns true
        /// only if the reply parses as a beam, and any failure becomes false with a warning.
        /// </summary>
        public bool TestIpAddress(string? ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                return false;
            }
            using var udpClient = _udpClientFactory.CreateUdpClient();
            try
            {
                udpClient.Connect(ipAddress, Port);
                var packet = SscMessageCreator.CreateSscMessage(new Beam());
                Send(udpClient, packet);
                SscMessageParser.ParseSscBeamResponse(Receive(udpClient));
                return true;
            }
            catch (Exception e)
            {
                _logger.Warn("Exception when connecting to microphone at " + ipAddress + ": " + e.Message);
                return false;
            }
        }

        public void SubscribeToBeamPositions(IMicrophoneControllerClient.ProcessBeamPosition processor)
        {
            // Any task that is not yet in a final state (for example Created, WaitingToRun or
            // Running) blocks a second subscription.
            if (_beamPositionSubscriptionTask is {
                    Status: not (TaskStatus.RanToCompletion or 
                    TaskStatus.Canceled or 
                    TaskStatus.Faulted)
                })
            {
                throw new Exception("A beam positions subscription task is already running");
            }
            try
            {
                // The client from a previous subscription is disposed before a new one is created.
                _udpClient?.Dispose();
                _udpClient = _udpClientFactory.CreateUdpClient();
                _udpClient.Connect(IpAddress, Port);
            }
            catch (Exception)
            {
                _udpClient?.Dispose();
                // The original exception is replaced by this ArgumentException.
                throw new ArgumentException("Exception when connecting UDP Client.");
            }

            _beamPositionSubscription = new BeamPositionSubscription(_udpClient, MinInterval);
            // StartTask subscribes synchronously, so a missing or wrong confirmation throws here
            // and the previous task reference is kept.
            _beamPositionSubscriptionTask = _beamPositionSubscription.StartTask(processor);
        }

        public void UnsubscribeFromBeamPositions()
        {
            // With no task, or with one that has already finished, there is nothing to cancel, so
            // only the task and the client are disposed.
            if (_beamPositionSubscriptionTask is not {
                    Status: not (TaskStatus.RanToCompletion or 
                    TaskStatus.Canceled or 
                    TaskStatus.Faulted) })
            {
                _beamPositionSubscriptionTask?.Dispose();
                _udpClient?.Dispose();
                return;
            }

            // The client is disposed only after Wait, because the handler still sends its
            // cancellation message on it after the cancel.
            _beamPositionSubscription!.Cancel();
            try
            {
                _beamPositionSubscriptionTask.Wait();
            }
            catch (AggregateException ae)
            {
                if (ae.InnerException is TaskCanceledException)
                {
                    _logger.Debug("BeamPositionSubscriptionTask was cancelled before execution started");
                }
            }
            _beamPositionSubscriptionTask?.Dispose();
            _udpClient?.Dispose();
        }

        /// <summary>
        /// The reply is read and then discarded, so only a socket error or a missing reply counts
        /// as failure. An unknown level throws inside the try and is logged and rethrown.
        /// </summary>
        public void SetAudioThresholdLevel(AudioThresholdLevel audioThreshold)
        {
            using var udpClient = _udpClientFactory.CreateUdpClient();
            try
            {
                udpClient.Connect(IpAddress, Port);
                var packet = SscMessageCreator.CreateSscSourceDetectionMessage(
                    new SscSourceDetectionMessage(TranslateAudioThresholdLevel(audioThreshold)));
                Send(udpClient, packet);
                Receive(udpClient);
            }
            catch (Exception e)
            {
                _logger.Error("Exception when setting audio threshold in microphone at " + IpAddress + ": " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Maps the three levels to the room strings the device expects; any other value throws.
        /// </summary>
        private string TranslateAudioThresholdLevel(AudioThresholdLevel audioThreshold)
        {
            return audioThreshold switch
            {
                AudioThresholdLevel.Quiet => "quiet_room",
                AudioThresholdLevel.Normal => "normal_room",
                AudioThresholdLevel.Loud => "loud_room",
                _ => throw new Exception("Unrecognized audio threshold level")
            };
        }

        /// <summary>
        /// Sends one packet that holds the zone (the caller's azimuth bounds with fixed elevation
        /// 10–25), the active flag set to true and weight 2.3. A reply that fails to parse is
        /// logged and rethrown.
        /// </summary>
        public void SetAndActivatePriorityZone(int azimuthMin, int azimuthMax)
        {
            using var udpClient = _udpClientFactory.CreateUdpClient();
            try
            {
                udpClient.Connect(IpAddress, Port);
                var prioZone = new SscPriorityZoneMessage(azimuthMin, azimuthMax, PriorityZoneElevationMin, PriorityZoneElevationMax);
                var prioActive = new SscPriorityActiveMessage(true);
                var prioWeight = new SscPriorityWeightsMessage(PriorityZoneWeights);
                var packet = SscMessageCreator.CreateSscPriorityZoneMessage(prioZone, prioActive, prioWeight);
                Send(udpClient, packet);
                SscMessageParser.ParseSscPriorityZoneMessage(Receive(udpClient));
            }
            catch (Exception e)
            {
                _logger.Error("Exception when activating priority zone at " + IpAddress + ": " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends only the active flag, set to false, and parses the reply.
        /// </summary>
        public void DeactivatePriorityZone()
        {
            using var udpClient = _udpClientFactory.CreateUdpClient();
            try
            {
                udpClient.Connect(IpAddress, Port);
                var prioActive = new SscPriorityActiveMessage(false);
                var packet = SscMessageCreator.CreateSscPriorityZoneActiveMessage(prioActive);
                Send(udpClient, packet);
                SscMessageParser.ParseSscPriorityZoneActiveMessage(Receive(udpClient));
            }
            catch (Exception e)
            {
                _logger.Error("Exception when deactivating priority zone at " + IpAddress + ": " + e.Message);
                throw;
            }
        }

        public void Dispose()
        {
            UnsubscribeFromBeamPositions();
        }
    }
}
