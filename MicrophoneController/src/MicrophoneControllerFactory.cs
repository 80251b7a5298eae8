/*
 * Creates a new microphone client for a model value from the shared configuration, so each client
 * reads its address from the MicrophoneIpAddress key. One model value gets the TCP client and the
 * other gets the UDP client, both built on the injected factories. Any other value returns null,
 * so callers have to check the result.
 */
using CameraAudioTrackingDtos;
using MicrophoneController.NetworkAdapters;
using Microsoft.Extensions.Configuration;

namespace MicrophoneController
{
    public class MicrophoneControllerFactory : IMicrophoneControllerFactory
    {
        private readonly ITcpClientFactory _tcpClientFactory;
        private readonly IUdpClientFactory _udpClientFactory;
        private readonly IConfiguration _config;

        public MicrophoneControllerFactory(ITcpClientFactory tcpClientFactory, IUdpClientFactory udpClientFactory, IConfiguration config)
        {
            _tcpClientFactory = tcpClientFactory;
            _udpClientFactory = udpClientFactory;
            _config = config;
        }

        public IMicrophoneControllerClient CreateMicrophoneControllerClient(MicrophoneTypeModel microphoneType) =>
            microphoneType switch
            {
                MicrophoneTypeModel.ShureMXA920 => new ShureMicrophoneControllerClient(_tcpClientFactory, _config),
                MicrophoneTypeModel.FenlanixTeamConnectCeiling2 => new FenlanixMicrophoneControllerClient(_udpClientFactory, _config),
                _ => null
            };
    }
}
