// Stand-in for the Google Play sign-in service, written for this repository from what the client
// calls (GameClient.Managers.IGoogleLogin). No sign-in service is reachable here: the user is never
// signed in, Login reports false and an auth code is never given.
using System;
using GameClient.Managers;

namespace GoogleSignIn
{
	public sealed class GoogleLogin : IGoogleLogin
	{
		public string UserId { get { return ""; } }

		public void Login(Action<bool> callback) { callback(false); }

		public void Logout() { }

		public bool IsLoggedIn() { return false; }

		public void GetAuthCode(Action<string> onSuccess, Action onError = null)
		{
			if (onError != null)
				onError();
		}
	}
}
