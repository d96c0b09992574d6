/*
 * Callback-based Google sign-in contract; login reports a bool, auth-code requests a string or an
 * optional error.
 */
using System;

namespace GameClient.Managers
{
    public interface IGoogleLogin
    {
        void Login(Action<bool> callback);
        void Logout();

        bool IsLoggedIn();
        string UserId { get; }

        void GetAuthCode(Action<string> onSuccess, Action onError = null);
    }
}
