/*
 * Static bridge to a Java wrapper for the VK social network on Android, reached through Unity's
 * JNI helpers. Init must run first: it binds the current Unity activity and the wrapper class
 * once, and in the editor it skips binding, so Login and IsLoggedIn return early there. Most calls
 * are asynchronous: a Request method starts work in Java, GetRequestStatus polls the matching
 * state field, and a getter then reads the result fields.
 */
using UnityEngine;
using static GameClient.Launcher;

namespace GameClient.Network
{
	public static class VkApi
	{
		/// <summary>
		/// Values must match the integers the wrapper stores in its state fields, since
		/// GetRequestStatus casts them directly.
		/// </summary>
		public enum RequestStatus
		{
			Inactive = -1,
			InProgress = 0,
			Complete = 1,
			Error = 2,
			AttemptFailed = 3,
		};

		public enum RequestType
		{
			RefreshFriendsList = 0,
			GroupJoin = 1,
			GroupIsMember = 2,
			GetAvatarUrl = 3,
		};

		/// <summary>
		/// Set before the editor check, so repeated Init calls return early even in the editor.
		/// </summary>
		private static bool init;

		private static AndroidJavaObject unityActivity;
		private static AndroidJavaClass vkWrapper;

		public static int UserId
		{ get; private set; }
		public static string AccessToken
		{ get; private set; }
		public static string AvatarUrl
		{ get { return vkWrapper.GetStatic<string>("AvatarUrl"); } }

		public static void Init()
		{
			if (init)
				return;

			init = true;

			if (Application.isEditor)
				return;

			unityActivity = new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");
			vkWrapper = new AndroidJavaClass("com.dalrevik.vkwrapper.VK");
			vkWrapper.CallStatic("Init", unityActivity, ConfigStorage.vkAppId);
		}

		public static void Login()
		{
			if (Application.isEditor)
				return;

			vkWrapper.CallStatic("Login", unityActivity);
		}

		public static bool IsLoggedIn()
		{
			if (Application.isEditor)
				return false;

			// UserId and AccessToken are refreshed only when the wrapper reports a login;
			// otherwise they keep earlier values.
			bool isLoggedIn = vkWrapper.CallStatic<bool>("IsLoggedIn");

			if (isLoggedIn)
			{
				UserId = vkWrapper.CallStatic<int>("GetUserId");
				AccessToken = vkWrapper.CallStatic<string>("GetAccessToken");
			}

			return isLoggedIn;
		}

		public static void Logout()
		{
			vkWrapper.CallStatic("Logout");
		}

		public static void GroupJoinRequest(int id)
		{
			vkWrapper.CallStatic("GroupJoin", id);
		}

		public static void GroupIsMemberRequest(int id)
		{
			vkWrapper.CallStatic("GroupIsMember", id);
		}

		public static bool GroupIsMember()
		{
			// Only a stored 1 counts as membership; read it after the GroupIsMember request
			// reports Complete.
			return vkWrapper.GetStatic<int>("GroupIsMemberResult") == 1;
		}

		public static void InviteFriendRequest(int id)
		{
			vkWrapper.CallStatic("FriendInvite", id);
		}

		public static void RefreshFriendsListRequest(int offset, int count)
		{
			vkWrapper.CallStatic("GetFriendsList", offset, count);
		}

		/// <summary>
		/// Count and the two arrays are read as separate static fields, so they reflect the
		/// wrapper's state when each is read.
		/// </summary>
		public static void GetFriendsList(out int count, out string[] names, out string[] avatars)
		{
			count = vkWrapper.GetStatic<int>("FriendsAvailable");
			names = vkWrapper.GetStatic<string[]>("FriendsNames");
			avatars = vkWrapper.GetStatic<string[]>("FriendsAvatars");
		}

		public static int[] GetFriendsIds()
		{
			return vkWrapper.GetStatic<int[]>("FriendsIds");
		}

		public static RequestStatus GetRequestStatus(RequestType requestType)
		{
			string variableName;
			switch (requestType)
			{
				case RequestType.RefreshFriendsList:
					variableName = "GetFriendsListRequestState";
					break;
				case RequestType.GroupJoin:
					variableName = "GroupJoinRequestState";
					break;
				case RequestType.GroupIsMember:
					variableName = "GroupIsMemberRequestState";
					break;
				case RequestType.GetAvatarUrl:
					variableName = "GetAvatarUrlRequestState";
					break;
				default:
					// Any value outside the four named types has no state field and throws.
					throw new System.ArgumentOutOfRangeException("requestType");
			}
			return (RequestStatus)vkWrapper.GetStatic<int>(variableName);
		}

		public static void GetAvatarUrlRequest()
		{
			vkWrapper.CallStatic("GetAvatarUrl");
		}

		public static void OpenGroup(int id)
		{
			// The group page address is built by appending the numeric id.
			vkWrapper.CallStatic("OpenUrl", unityActivity, "http://vk.com/club" + id);
		}
	}
}
