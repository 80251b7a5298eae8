/*
 * Checks the HTTP camera client against a handler that records each request as its method and full
 * URL, lists the presets Home, Desk and Door, and throws whatever its Failure property holds. The
 * tests cover preset listing, moving at a set speed, the wrapping of refused or failed requests
 * into CameraControllerException, and the three outcomes of probing an address.
 */
using System.Security.Authentication;
using CameraController;
using Xunit;

namespace TrackingEngineTests
{
    public class CameraControllerTests
    {
        private readonly CameraHandler _handler = new();
        private readonly SelnevelPtzCameraClient _camera;

        public CameraControllerTests()
        {
            _camera = new SelnevelPtzCameraClient(new HttpClient(_handler), TempFolder.Config(("CameraIpAddress", "127.0.0.1")));
        }

        [Fact]
        public async Task ListsPresetsAndMovesBetweenThemAtTheSetSpeed()
        {
            _camera.CameraSpeed = 40;

            var presets = await _camera.GetPresets();
            await _camera.MoveToPreset(3);

            Assert.Equal(new[] { "Home", "Desk", "Door" }, presets.Select(p => p.Name));
            Assert.Equal(3, await _camera.GetCurrentPreset());
            // The speed set before the move appears in the query string.
            Assert.Contains("POST http://127.0.0.1/presets/3/move?speed=40", _handler.Requests);
        }

        [Fact]
        public async Task RefusedAndFailedRequestsBecomeCameraControllerExceptions()
        {
            // Preset 9 is not listed, so the handler is expected to refuse the move, and Request
            // wraps the refusal.
            await Assert.ThrowsAsync<CameraControllerException>(() => _camera.MoveToPreset(9));

            _handler.Failure = new HttpRequestException("connection refused");
            // Initialise is synchronous, so the wrapped exception surfaces directly and
            // Assert.Throws catches it.
            Assert.Throws<CameraControllerException>(() => _camera.Initialise());
        }

        [Fact]
        public void TestIpAddressTellsReachableUnreachableAndInvalidCertificateApart()
        {
            Assert.Equal(CameraControllerStatusCode.CameraIpAddressReachable, _camera.TestIpAddress("localhost"));
            Assert.Equal(CameraControllerStatusCode.CameraIpAddressUnreachable, _camera.TestIpAddress(" "));
            // One request only: the blank address returns before sending, and the probe uses the
            // given host, not the configured one.
            Assert.Equal(new[] { "GET http://localhost/presets" }, _handler.Requests);

            _handler.Failure = new HttpRequestException("handshake failed", new AuthenticationException());
            // An inner AuthenticationException selects the certificate status; the same failure
            // without it counts as unreachable.
            Assert.Equal(CameraControllerStatusCode.CameraHasInvalidCertificate, _camera.TestIpAddress("localhost"));

            _handler.Failure = new HttpRequestException("connection refused");
            Assert.Equal(CameraControllerStatusCode.CameraIpAddressUnreachable, _camera.TestIpAddress("localhost"));
        }
    }
}
