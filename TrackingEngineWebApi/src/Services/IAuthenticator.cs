/*
 * Declares token login, logout and password change, plus ValidateAuthorizationToken, which maps a
 * token to Unauthorized, Operator or Administrator.
 */
using CameraAudioTrackingDtos;

namespace TrackingEngineWebApi.Services
{
    public enum AuthorizationType
    {
        Unauthorized,
        Operator,
        Administrator
    }

    public interface IAuthenticator
    {
        string Login(Credential credential, bool forceLogin);
        void Logout();
        void ChangePassword(PasswordChangeDetails passwordChangeDetails);
        AuthorizationType ValidateAuthorizationToken(string authToken);
    }
}
