/*
 * Exposes login, logout and password change as POST actions, hands each one to the injected
 * authenticator, and turns its authentication exceptions into 401 replies. Login is the only
 * action here without the validation filter, so a client can reach it before it holds a token;
 * Logout and ChangePassword pass through the filter first.
 */
using Microsoft.AspNetCore.Mvc;
using CameraAudioTrackingDtos;
using TrackingEngineWebApi.Services;
using TrackingEngineBizApi;

namespace TrackingEngineWebApi.Controllers
{
    [ApiController]
    [Route("/api/[controller]")]
    public class AuthenticationController : ControllerBase
    {
        private readonly IAuthenticator _authenticator;


        public AuthenticationController(IAuthenticator authenticator)
        {
            _authenticator = authenticator;
        }

        [Route("[action]")]
        [HttpPost]
        public IActionResult Login([FromBody]Credential credential, bool forceLogin = false)
        {
            try
            {
                string token = _authenticator.Login(credential, forceLogin);
                return Ok(token);
            }
            catch (TrackingEngineAuthenticationException e)
            {
                // Only a login failure carries the exception's error code, wrapped with the
                // message in an AuthenticationResult. Logout and ChangePassword return the bare
                // message instead.
                return new UnauthorizedObjectResult(new AuthenticationResult(e.Message, e.ErrorCode));
            }
        }

        [Route("[action]")]
        [ServiceFilter(typeof(ValidationFilterAttribute))]
        [HttpPost]
        public IActionResult Logout()
        {
            try
            {
                _authenticator.Logout();
                return Ok();
            }
            catch (TrackingEngineAuthenticationException e)
            {
                return new UnauthorizedObjectResult(e.Message);
            }
        }


        [Route("[action]")]
        [ServiceFilter(typeof(ValidationFilterAttribute))]
        [HttpPost]
        public IActionResult ChangePassword(PasswordChangeDetails passwordChangeDetails)
        {
            try
            {
                _authenticator.ChangePassword(passwordChangeDetails);
                return Ok();
            }
            catch (TrackingEngineAuthenticationException e)
            {
                return new UnauthorizedObjectResult(e.Message);
            }
        }
    }
}
