/*
 * Action filter that guards controller actions with the single session token held by the
 * Authenticator. It reads the Authorization header, drops the scheme prefix and asks the
 * Authenticator for the caller's role. A missing, short, unknown or expired token ends the action
 * with a 401 and a JSON message. The same happens when an Operator calls an action or controller
 * marked with AdministratorAttribute.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Reflection;
using NLog;
using CameraAudioTrackingDtos;

namespace TrackingEngineWebApi.Services
{
    /// <summary>
    /// Marker placed on a controller class or an action method to limit that endpoint to
    /// administrators.
    /// </summary>
    public class AdministratorAttribute : Attribute { }

    public class ValidationFilterAttribute : IActionFilter
    {
        private readonly IAuthenticator _authenticator;

        private const string InvalidSessionTokenMessage = "Session token is invalid";
        private const string UnauthorizedUserMessage = "User is not authorized to access this endpoint";
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public ValidationFilterAttribute(IAuthenticator authenticator)
        {
            _authenticator = authenticator;
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        private UnauthorizedObjectResult CreateUnauthorizedResult(string message)
        {
            return new UnauthorizedObjectResult(new { Message = message }) { StatusCode = 401 };
        }

        public void OnActionExecuting(ActionExecutingContext actionContext)
        {
            var bearerToken = actionContext.HttpContext.Request.Headers.Authorization;
            // A header of seven characters or fewer cannot hold a token after a "Bearer " prefix,
            // so it is rejected before any lookup.
            if (string.IsNullOrWhiteSpace(bearerToken) || bearerToken.ToString().Length <= 7)
            {
                actionContext.Result = CreateUnauthorizedResult(InvalidSessionTokenMessage);
                _logger.Warn($"Invalid authorization header, header is too short");
                return;
            }

            try
            {
                // Drops the first seven characters, the length of "Bearer ", so "Bearer abc"
                // yields "abc".
                var authToken = bearerToken.ToString().Substring(7);
                // Successful validation also moves the session expiry forward, so each guarded
                // request keeps the session alive.
                var authorizationType = _authenticator.ValidateAuthorizationToken(authToken);

                // Setting Result stops the action. The role check below cannot overwrite it,
                // because an Unauthorized caller is never an Operator.
                if (authorizationType == AuthorizationType.Unauthorized)
                {
                    _logger.Warn($"Unauthorized session token");
                    actionContext.Result = CreateUnauthorizedResult(InvalidSessionTokenMessage);
                }

                var method = (actionContext.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo;
                // With inherit set to false, the marker counts only when it is declared directly
                // on this method or on the controller's own class, not on a base class.
                var isAdministratorMethod = method?.IsDefined(typeof(AdministratorAttribute), false) ?? false;
                var isAdministratorController = actionContext.Controller.GetType().IsDefined(typeof(AdministratorAttribute), false);

                if ((isAdministratorController || isAdministratorMethod) && authorizationType == AuthorizationType.Operator)
                {
                    _logger.Warn($"Operator not authorized to perform Administrator action");
                    actionContext.Result = CreateUnauthorizedResult(UnauthorizedUserMessage);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected failure still denies access, with the exception message as the
                // response body.
                actionContext.Result = CreateUnauthorizedResult(ex.Message);
                _logger.Warn("Unexpected error during session token validation: {0}", ex.Message);
            }
        }
    }
}
