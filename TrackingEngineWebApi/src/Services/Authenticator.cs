/*
 * Keeps one login session for the whole service. Login checks a password against a PBKDF2 key
 * stored under Users:<name> in configuration, issues a random GUID token and records whether the
 * holder is Administrator or Operator. ValidateAuthorizationToken accepts only that current token
 * while it is unexpired and moves the expiry forward on each successful check, which gives a
 * sliding session. A new login replaces the token and so ends the previous holder's session; while
 * a live session exists, EnsureUserCanLogin decides whether the newcomer may take over.
 * ChangePassword verifies a current password, stores a freshly salted key in configuration and
 * passes it to SettingsHelper.
 */
using System;
using System.Security.Authentication;
using System.Security.Cryptography;
using CameraAudioTrackingDtos;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Microsoft.Extensions.Configuration;
using NLog;
using TrackingEngineWebApi.Helpers;

namespace TrackingEngineWebApi.Services
{
    public class Authenticator : IAuthenticator
    {
        private const string AdministratorUsername = "administrator";
        private const string OperatorUsername = "operator";
        /// <summary>
        /// Iteration count written into keys made by ChangePassword. Verification uses the count
        /// stored in each key, so keys with other counts still verify.
        /// </summary>
        private const int DefaultIteration = 1000;

        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly IConfiguration _configuration;
        private readonly TimeSpan _sessionTimeLimit;
        private readonly SettingsHelper _settingsHelper;
        /// <summary>
        /// The only valid token. It is null before any login and after Logout.
        /// </summary>
        private string? _authorizationToken;
        /// <summary>
        /// Not reset by Logout. Login also treats a session past this time as gone, even if it was
        /// never logged out.
        /// </summary>
        private DateTime _tokenExpiryTime;

        public AuthorizationType CurrentAuthorizationType { get; private set; }

        public Authenticator(IConfiguration configuration, TimeSpan? sessionTimeLimit = null)
        {
            _configuration = configuration;
            // Two hours unless another limit is passed in.
            _sessionTimeLimit = sessionTimeLimit ?? TimeSpan.FromHours(2);
            _settingsHelper = new SettingsHelper();
        }

        public string Login(Credential credential, bool forceLogin)
        {
            // Configuration keys are case-insensitive, so "Administrator" and "administrator" find
            // the same entry. A missing or empty entry fails as UserNotFound with the same text as
            // a wrong password.
            var storedKey = _configuration[$"Users:{credential.UserName}"];

            if (string.IsNullOrEmpty(storedKey))
            {
                _logger.Warn($"User {credential.UserName} not found");
                throw new TrackingEngineAuthenticationException("Your credential does not match. Please try again", TrackingEngineAuthenticationErrorCode.UserNotFound);
            }

            AuthorizationType newAuthorizationType;
            try
            {
                EnsurePasswordMatchesStoredKey(credential.Password, storedKey);
            }
            catch (Exception e)
            {
                _logger.Warn($"User {credential.UserName} could not be authenticated ({e.Message})");
                // Rethrows the original exception, keeping its stack and error code, after logging
                // it.
                throw;
            }

            // Only the name administrator, in any letter case, gets the Administrator role. Every
            // other user who passes the password check becomes Operator.
            newAuthorizationType = (credential.UserName.ToLower() == AdministratorUsername) ? AuthorizationType.Administrator : AuthorizationType.Operator;

            // A session whose token has expired no longer holds back a new login.
            if (CurrentAuthorizationType != AuthorizationType.Unauthorized && _tokenExpiryTime >= DateTime.Now)
            {
                try
                {
                    // Checked only while another session is live and unexpired. With no session,
                    // or an expired one, any verified user gets in.
                    EnsureUserCanLogin(newAuthorizationType, forceLogin);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex.Message);
                    throw;
                }
            }

            // A fresh token makes any earlier token fail ValidateAuthorizationToken, which ends
            // the previous session.
            _authorizationToken = Guid.NewGuid().ToString();
            _tokenExpiryTime = DateTime.Now + _sessionTimeLimit;
            CurrentAuthorizationType = newAuthorizationType;
            _logger.Info($"User {CurrentAuthorizationType} has logged in");

            return _authorizationToken;
        }

        /// <summary>
        /// Decides whether a new login may displace a live session. An operator can never displace
        /// an administrator, and can displace another operator only with forceLogin. An
        /// administrator can displace anyone with forceLogin. Without force, the error code names
        /// the role that must be forced out; for example, an administrator arriving while an
        /// operator is in gets ForcedLogoutOfOperatorIsRequired.
        /// </summary>
        private void EnsureUserCanLogin(AuthorizationType newAuthorizationType, bool forceLogin)
        {
            switch (newAuthorizationType)
            {
                case AuthorizationType.Unauthorized:
                    throw new TrackingEngineAuthenticationException($"User is unauthorized", TrackingEngineAuthenticationErrorCode.Unauthorized);

                case AuthorizationType.Operator:
                    if (CurrentAuthorizationType == AuthorizationType.Administrator)
                    {
                        throw new TrackingEngineAuthenticationException($"{newAuthorizationType} cannot log in as Administrator is already logged in", TrackingEngineAuthenticationErrorCode.Unauthorized);
                    }
                    else if (!forceLogin)
                    {
                        throw new TrackingEngineAuthenticationException($"{newAuthorizationType} cannot log in as Operator is already logged in", TrackingEngineAuthenticationErrorCode.ForcedLogoutOfOperatorIsRequired);
                    }
                    break;

                case AuthorizationType.Administrator:
                    if (!forceLogin)
                    {
                        var errorCode = CurrentAuthorizationType == AuthorizationType.Administrator
                            ? TrackingEngineAuthenticationErrorCode.ForcedLogoutOfAdministratorIsRequired
                            : TrackingEngineAuthenticationErrorCode.ForcedLogoutOfOperatorIsRequired;
                        throw new TrackingEngineAuthenticationException($"{newAuthorizationType} cannot log in as {CurrentAuthorizationType} is already logged in", errorCode);
                    }
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(newAuthorizationType), newAuthorizationType, null);
            }
        }

        private void EnsurePasswordMatchesStoredKey(string password, string storedKey)
        {
            // Stored keys have the form iterations.salt.key, for example 1000.<base64
            // salt>.<base64 key>. Any other number of dot-separated parts is an InternalError, and
            // a non-numeric count or bad base64 throws a FormatException instead.
            var passwordComponents = storedKey.Split('.');

            if (passwordComponents.Length != 3)
            {
                throw new TrackingEngineAuthenticationException("Internal error", TrackingEngineAuthenticationErrorCode.InternalError);
            }

            var iteration = int.Parse(passwordComponents[0]);
            var salt = Convert.FromBase64String(passwordComponents[1]);
            var key = passwordComponents[2];

            var derivedKey = CreateDerivedKey(password, salt, iteration);

            // Both sides are base64 text of a 64-byte PBKDF2 output, so equal strings mean equal
            // keys.
            if (derivedKey != key)
            {
                throw new TrackingEngineAuthenticationException("Your credential does not match. Please try again", TrackingEngineAuthenticationErrorCode.IncorrectPassword);
            }
        }

        private static string CreateDerivedKey(string password, byte[] salt, int iteration)
        {
            // PBKDF2 with HMAC-SHA256 produces 64 bytes, which base64 turns into an 88-character
            // string.
            var derivedKey = KeyDerivation.Pbkdf2(password, salt, KeyDerivationPrf.HMACSHA256, iteration, 64);
            return Convert.ToBase64String(derivedKey);
        }

        /// <summary>
        /// Invalidate the authorization token
        /// </summary>
        public void Logout()
        {
            // Clearing the role and token makes ValidateAuthorizationToken reject the old token
            // and leaves the next Login with no session to displace.
            _logger.Info($"User {CurrentAuthorizationType} has logged out");
            CurrentAuthorizationType = AuthorizationType.Unauthorized;
            _authorizationToken = null;
        }

        /// <summary>
        /// Permission comes from the current session role, not from a token passed here. An
        /// operator may change only the operator password. An administrator may change either
        /// password, but must always supply the administrator's current password.
        /// </summary>
        public void ChangePassword(PasswordChangeDetails passwordChangeDetails)
        {
            switch (CurrentAuthorizationType)
            {
                case AuthorizationType.Unauthorized:
                    throw new TrackingEngineAuthenticationException("user not authorized to change password", TrackingEngineAuthenticationErrorCode.Unauthorized);
                case AuthorizationType.Operator:
                    if (passwordChangeDetails.UserName != OperatorUsername)
                    {
                        throw new TrackingEngineAuthenticationException("user not authorized to change password", TrackingEngineAuthenticationErrorCode.Unauthorized);
                    }
                    EnsurePasswordMatchesStoredKey(passwordChangeDetails.CurrentPassword, _configuration[@"Users:operator"]!);
                    break;
                case AuthorizationType.Administrator:
                    if (passwordChangeDetails.UserName != AdministratorUsername && passwordChangeDetails.UserName != OperatorUsername)
                    {
                        throw new TrackingEngineAuthenticationException("user not authorized to change password", TrackingEngineAuthenticationErrorCode.Unauthorized);
                    }

                    EnsurePasswordMatchesStoredKey(passwordChangeDetails.CurrentPassword, _configuration[@"Users:administrator"]!);
                    break;
            }

            // Creates a new 8-byte random salt and uses the default iteration count. The key is
            // set in memory first, so the next Login uses it at once, and is then handed to
            // SettingsHelper under the Users section.
            var salt = new byte[8];
            RandomNumberGenerator.Fill(salt);
            var key = CreateDerivedKey(passwordChangeDetails.NewPassword, salt, DefaultIteration);
            var storedKey = $"{DefaultIteration}.{Convert.ToBase64String(salt)}.{key}";
            _configuration[$"Users:{passwordChangeDetails.UserName}"] = storedKey;

            _logger.Info($"Password changed for user {passwordChangeDetails.UserName}");

            _settingsHelper.UpdateAppSetting("Users", (passwordChangeDetails.UserName, storedKey));
        }

        public AuthorizationType ValidateAuthorizationToken(string authToken)
        {
            // Rejects the token when no one is logged in, when it differs from the current one, or
            // when it has expired. A passing check resets expiry to now plus the limit, so a
            // request 90 minutes into a two-hour session leaves two full hours.
            if (string.IsNullOrEmpty(_authorizationToken) || _authorizationToken != authToken || _tokenExpiryTime < DateTime.Now)
            {
                return AuthorizationType.Unauthorized;
            }

            _tokenExpiryTime = DateTime.Now.Add(_sessionTimeLimit);

            return CurrentAuthorizationType;
        }
    }
}
