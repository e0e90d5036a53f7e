/*
 * Client for a remote account service. A singleton sends sign-up, login, logout, profile, picture,
 * password and deletion requests as coroutines. It reports their outcomes through the static
 * OnServerResponded event. Awake restores saved credentials from PlayerPrefs and fetches a CSRF
 * token; once the token arrives, saved credentials trigger an automatic login, and the session
 * cookie that login receives is sent with later requests. SetTokens copies the shared csrftoken
 * and sessionID fields into request headers, so calls made before the token arrives carry neither.
 * Static wrappers forward to the instance and do nothing when none exists.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class AccountsManager : Singleton<AccountsManager>
{
	/// <summary>
	/// One event serves every operation, so a listener cannot tell from the status alone which
	/// request finished.
	/// </summary>
	public delegate void ServerResponded(Status status);
	public static event ServerResponded OnServerResponded;

	/// <summary>
	/// Member names match the status strings the server sends, because GetStatus parses them by
	/// name; none also stands for network, HTTP and parse failures.
	/// </summary>
	public enum Status
	{
		none = -1,
		success = 0,
		duplicate_username = 1,
		duplicate_email = 2,
		invalid_credentials = 3,
		not_verified = 4
	}

	[System.Serializable]
	public class ServerResponse
	{
		/// <summary>
		/// Filled by JsonUtility from the response's status field; it stays "none" when that field
		/// is absent.
		/// </summary>
		public string status = "none";
		private Status enumStatus = Status.none;

		/// <summary>
		/// Parses status on first call and caches it. Enum.TryParse also accepts numbers, so "7"
		/// parses to 7, which IsDefined rejects, and the result falls back to none. Because none is
		/// also the not-yet-parsed marker, an unparsable status is parsed again on each call.
		/// </summary>
		public Status GetStatus()
		{
			if (enumStatus == Status.none)
			{
				if (!System.Enum.TryParse(status, out enumStatus) || !System.Enum.IsDefined(typeof(Status), enumStatus))
				{
					enumStatus = Status.none;
				}
			}
			return enumStatus;
		}
	}

	/// <summary>
	/// Saved to PlayerPrefs as JSON under accountKey; holds the credentials reused for automatic
	/// login and the local path of the downloaded picture.
	/// </summary>
	[System.Serializable]
	public class DRANELIXAccount
	{
		public string username;
		public string password;

		public string sessionID;
		public string profilePicPath;

		public DRANELIXAccount(string username, string password)
		{
			this.username = username;
			this.password = password;
		}
	}

	/// <summary>
	/// Filled from the profile endpoint's JSON, so field names must match the server's keys.
	/// </summary>
	[System.Serializable]
	public class Profile
	{
		public string display_name;
		public string email;
		public string profile_pic;
		public string bio;
	}

	/// <summary>
	/// Null until a profile fetch succeeds; reset in Awake and cleared again by a successful logout
	/// or deletion.
	/// </summary>
	public static Profile ActiveProfile { get; private set; }

	private DRANELIXAccount account = null;
	private string accountKey = "DRANELIXAccount";

	private string csrftoken = string.Empty;
	private string sessionID = string.Empty;

	/// <summary>
	/// Saved JSON that fails to parse is caught and treated as logged out. The token request starts
	/// here because the later requests depend on it for their headers.
	/// </summary>
	void Awake()
	{
		if (PlayerPrefs.HasKey(accountKey))
		{
			try
			{
				account = JsonUtility.FromJson<DRANELIXAccount>(PlayerPrefs.GetString(accountKey));
			}
			catch
			{
				account = null;
			}
		}

		ActiveProfile = null;

		StartCoroutine(DoGetToken());
	}

	/// <summary>
	/// Means only that an account record is held locally, restored from PlayerPrefs or set by a
	/// successful login, not that the server session is still valid.
	/// </summary>
	public static bool IsLoggedIn()
	{
		if (instance)
		{
			return (instance.account != null);
		}
		return false;
	}

	public static string GetUsername()
	{
		if (instance)
		{
			return instance.internalGetUsername();
		}
		return string.Empty;
	}

	private string internalGetUsername()
	{
		if (account != null)
		{
			return account.username;
		}
		return string.Empty;
	}

	public static string GetProfilePicPath()
	{
		if (instance)
		{
			return instance.internalGetProfilePicPath();
		}
		return string.Empty;
	}

	private string internalGetProfilePicPath()
	{
		if (account != null)
		{
			return account.profilePicPath;
		}
		return string.Empty;
	}

	public static void SignUp(string email, string username, string password, string displayName)
	{
		if (instance)
		{
			instance.internalSignUp(email, username, password, displayName);
		}
	}

	private void internalSignUp(string email, string username, string password, string displayName)
	{
		StartCoroutine(DoRegister(email, username, password, displayName));
	}

	public static void LogIn(string username, string password)
	{
		if (instance)
		{
			instance.internalLogIn(username, password);
		}
	}

	private void internalLogIn(string username, string password)
	{
		StartCoroutine(DoLogIn(username, password));
	}

	public static void LogOut()
	{
		if (instance)
		{
			instance.internalLogOut();
		}
	}

	private void internalLogOut()
	{
		StartCoroutine(DoLogOut());
	}

	public static void RequestProfile()
	{
		if (instance)
		{
			instance.internalRequestProfile();
		}
	}

	private void internalRequestProfile()
	{
		StartCoroutine(DoGetProfile());
	}

	public static void RequestProfilePic()
	{
		if (instance)
		{
			instance.internalRequestProfilePic();
		}
	}

	private void internalRequestProfilePic()
	{
		StartCoroutine(DoGetProfilePic());
	}

	/// <summary>
	/// Sends the session cookie as well; it changes no local state, only reports the server's
	/// status.
	/// </summary>
	public static void ResetPassword(string email)
	{
		if (instance)
		{
			instance.internalResetPassword(email);
		}
	}

	private void internalResetPassword(string email)
	{
		StartCoroutine(DoResetPassword(email));
	}

	public static void UpdateProfile(string displayName, string email, string picPath, string bio)
	{
		if (instance)
		{
			instance.internalUpdateProfile(displayName, email, picPath, bio);
		}
	}

	private void internalUpdateProfile(string displayName, string email, string picPath, string bio)
	{
		StartCoroutine(DoUpdateProfile(displayName, email, picPath, bio));
	}

	public static void ChangePassword(string oldPassword, string newPassword)
	{
		if (instance)
		{
			instance.internalChangePassword(oldPassword, newPassword);
		}
	}

	private void internalChangePassword(string oldPassword, string newPassword)
	{
		StartCoroutine(DoChangePassword(oldPassword, newPassword));
	}

	public static void DeleteAccount()
	{
		if (instance)
		{
			instance.internalDeleteAccount();
		}
	}

	private void internalDeleteAccount()
	{
		StartCoroutine(DoDeleteUser());
	}

	/// <summary>
	/// Fetches the CSRF cookie. On success with saved credentials it starts the login, so the token
	/// is set before login needs it; on success without them no event fires.
	/// </summary>
	private IEnumerator DoGetToken()
	{
		string url = "https://accounts.example/accounts/token/";
		using (UnityWebRequest request = UnityWebRequest.Get(url))
		{
			yield return request.SendWebRequest();

			if (request.isNetworkError || request.isHttpError)
			{
				Debug.Log(request.error);
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(Status.none);
				}
			}
			else
			{
				string cookieString = request.GetResponseHeader("Set-Cookie");
				csrftoken = GetCookie(cookieString, "csrftoken");

				if (IsLoggedIn())
				{
					LogIn(account.username, account.password);
				}
			}
		}
	}

	/// <summary>
	/// Registration neither logs in nor saves the account; the caller receives only the server's
	/// status. An empty display name is left out of the form.
	/// </summary>
	private IEnumerator DoRegister(string email, string username, string password, string displayName)
	{
		string url = "https://accounts.example/accounts/register/";

		WWWForm form = new WWWForm();
		form.AddField("username", username);
		form.AddField("password", password);
		form.AddField("email", email);
		if (!string.IsNullOrEmpty(displayName))
		{
			form.AddField("display_name", displayName);
		}

		using (UnityWebRequest request = UnityWebRequest.Post(url, form))
		{
			SetTokens(request);

			Debug.Log("registering ...");
			yield return request.SendWebRequest();

			if (request.isNetworkError || request.isHttpError)
			{
				Debug.Log(request.error);
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(Status.none);
				}
			}
			else
			{
				Debug.Log(request.downloadHandler.text);
				ServerResponse serverResponse = ObjectifyServerResponse(request.downloadHandler.text);
				Debug.Log(serverResponse.GetStatus());

				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(serverResponse.GetStatus());
				}
			}
		}
	}

	/// <summary>
	/// An empty username or password fails at once with none, without sending a request.
	/// </summary>
	private IEnumerator DoLogIn(string username, string password)
	{
		if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
		{
			if (OnServerResponded != null)
			{
				OnServerResponded.Invoke(Status.none);
			}

			yield break;
		}

		string url = "https://accounts.example/accounts/login/";

		WWWForm form = new WWWForm();
		form.AddField("username", username);
		form.AddField("password", password);

		using (UnityWebRequest request = UnityWebRequest.Post(url, form))
		{
			SetTokens(request);

			Debug.Log("logging in ...");
			yield return request.SendWebRequest();

			if (request.isNetworkError || request.isHttpError)
			{
				Debug.Log(request.error);
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(Status.none);
				}
			}
			else
			{
				Debug.Log(request.downloadHandler.text);
				string cookieString = request.GetResponseHeader("Set-Cookie");
				// The session cookie is read before the status is checked, so it is taken from any
				// response that sets one.
				sessionID = GetCookie(cookieString, "sessionid");

				ServerResponse serverResponse = ObjectifyServerResponse(request.downloadHandler.text);
				Debug.Log(serverResponse.GetStatus());
				// On success the credentials are saved for the next launch and a profile fetch
				// starts if none is loaded. On any other status the saved account is removed, so a
				// rejected automatic login logs the user out locally.
				if (serverResponse.GetStatus() == Status.success)
				{
					account = new DRANELIXAccount(username, password);
					PlayerPrefs.SetString(accountKey, JsonUtility.ToJson(account));
					if (AccountsManager.ActiveProfile == null)
					{
						RequestProfile();
					}
				}
				else
				{
					account = null;
					PlayerPrefs.DeleteKey(accountKey);
				}

				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(serverResponse.GetStatus());
				}
			}
		}
	}

	/// <summary>
	/// Local state is cleared only when the server answers success; after a network error the user
	/// stays logged in locally.
	/// </summary>
	private IEnumerator DoLogOut()
	{
		string url = "https://accounts.example/accounts/logout/";

		using (UnityWebRequest request = UnityWebRequest.Post(url, string.Empty))
		{
			SetTokens(request, true);

			Debug.Log("logging out ...");
			yield return request.SendWebRequest();

			if (request.isNetworkError || request.isHttpError)
			{
				Debug.Log(request.error);
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(Status.none);
				}
			}
			else
			{
				Debug.Log(request.downloadHandler.text);
				ServerResponse serverResponse = ObjectifyServerResponse(request.downloadHandler.text);
				if (serverResponse.GetStatus() == Status.success)
				{
					account = null;
					PlayerPrefs.DeleteKey(accountKey);
					AccountsManager.ActiveProfile = null;
					sessionID = string.Empty;
				}

				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(serverResponse.GetStatus());
				}
			}
		}
	}

	/// <summary>
	/// Success depends only on parsing: any body JsonUtility accepts yields a profile, even one
	/// with empty fields.
	/// </summary>
	private IEnumerator DoGetProfile()
	{
		string url = "https://accounts.example/accounts/profile/";

		using (UnityWebRequest request = UnityWebRequest.Get(url))
		{
			SetTokens(request, true);

			Debug.Log("trying to get profile ...");
			yield return request.SendWebRequest();

			if (request.isNetworkError || request.isHttpError)
			{
				Debug.Log(request.error);
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(Status.none);
				}
			}
			else
			{
				Debug.Log(request.downloadHandler.text);

				try
				{
					AccountsManager.ActiveProfile = JsonUtility.FromJson<Profile>(request.downloadHandler.text);
				}
				catch
				{
					AccountsManager.ActiveProfile = null;
				}

				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke((AccountsManager.ActiveProfile != null) ? Status.success : Status.none);
				}
			}
		}
	}

	/// <summary>
	/// Needs a loaded profile that names a picture; otherwise it reports none without a request.
	/// DownloadHandlerFile writes the response straight to disk.
	/// </summary>
	private IEnumerator DoGetProfilePic()
	{
		if (!IsLoggedIn() || (AccountsManager.ActiveProfile == null))
		{
			if (OnServerResponded != null)
			{
				OnServerResponded.Invoke(Status.none);
			}

			yield break;
		}

		if (string.IsNullOrEmpty(AccountsManager.ActiveProfile.profile_pic))
		{
			if (OnServerResponded != null)
			{
				OnServerResponded.Invoke(Status.none);
			}

			yield break;
		}

		string url = "https://accounts.example/accounts/profile_pic/";

		using (UnityWebRequest request = UnityWebRequest.Get(url))
		{
			SetTokens(request, true);

			// Keeps the server file's extension only when GetMimeTypeByExtension knows it:
			// "me.jpeg" gives "profile_pic.jpeg", while "me.gif" falls back to "profile_pic.png".
			string extension = ".png";
			if ((AccountsManager.ActiveProfile != null)
				&& !string.IsNullOrEmpty(AccountsManager.ActiveProfile.profile_pic)
				&& GetMimeTypeByExtension(System.IO.Path.GetExtension(AccountsManager.ActiveProfile.profile_pic)) != null)
			{
				extension = System.IO.Path.GetExtension(AccountsManager.ActiveProfile.profile_pic);
			}

			// The path is stored before the download, cleared on error and saved to PlayerPrefs
			// with the account on success.
			account.profilePicPath = System.IO.Path.Combine(DownloadManager.GetDataDirectoryPath(), "profile_pic" + extension);
			request.downloadHandler = new DownloadHandlerFile(account.profilePicPath);

			Debug.Log("geting profile pic ...");
			yield return request.SendWebRequest();

			if (request.isNetworkError || request.isHttpError)
			{
				Debug.Log(request.error);
				account.profilePicPath = string.Empty;
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(Status.none);
				}
			}
			else
			{
				PlayerPrefs.SetString(accountKey, JsonUtility.ToJson(account));
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(Status.success);
				}
			}
		}
	}

	private IEnumerator DoResetPassword(string email)
	{
		string url = "https://accounts.example/accounts/reset_passwd/";

		WWWForm form = new WWWForm();

		form.AddField("email", email);

		using (UnityWebRequest request = UnityWebRequest.Post(url, form))
		{
			SetTokens(request, true);

			Debug.Log("resetting password ...");
			yield return request.SendWebRequest();

			if (request.isNetworkError || request.isHttpError)
			{
				Debug.Log(request.error);
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(Status.none);
				}
			}
			else
			{
				Debug.Log(request.downloadHandler.text);
				ServerResponse serverResponse = ObjectifyServerResponse(request.downloadHandler.text);

				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(serverResponse.GetStatus());
				}
			}
		}
	}

	/// <summary>
	/// Only non-empty arguments are added to the form, and a picture path to a file that does not
	/// exist is skipped without an error.
	/// </summary>
	private IEnumerator DoUpdateProfile(string displayName, string email, string picPath, string bio)
	{
		string url = "https://accounts.example/accounts/profile/";

		WWWForm form = new WWWForm();

		if (!string.IsNullOrEmpty(displayName))
		{
			form.AddField("display_name", displayName);
		}
		if (!string.IsNullOrEmpty(email))
		{
			form.AddField("email", email);
		}
		if (!string.IsNullOrEmpty(picPath) && System.IO.File.Exists(picPath))
		{
			string newFileExtension = System.IO.Path.GetExtension(picPath);
			// The upload name comes from the username and the picked file's extension: user "sam"
			// with "a.jpg" sends "sam_profile_pic.jpg" as image/jpeg.
			string newFileName = GetUsername() + "_profile_pic" + newFileExtension;
			byte[] fileData = null;

			if (System.IO.File.Exists(picPath))
			{
				Debug.Log("fileName: " + newFileName);
				Debug.Log("mimeType: " + GetMimeTypeByExtension(newFileExtension));
				fileData = System.IO.File.ReadAllBytes(picPath);
				form.AddBinaryData("profile_pic", fileData, newFileName, GetMimeTypeByExtension(newFileExtension));
			}
		}
		if (!string.IsNullOrEmpty(bio))
		{
			form.AddField("bio", bio);
		}

		using (UnityWebRequest request = UnityWebRequest.Post(url, form))
		{
			SetTokens(request, true);

			Debug.Log("trying to update profile ...");
			yield return request.SendWebRequest();

			if (request.isNetworkError || request.isHttpError)
			{
				Debug.Log(request.error);
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(Status.none);
				}
			}
			else
			{
				Debug.Log(request.downloadHandler.text);
				ServerResponse serverResponse = ObjectifyServerResponse(request.downloadHandler.text);

				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(serverResponse.GetStatus());
				}
			}
		}
	}

	/// <summary>
	/// Both passwords must be non-empty; the locally saved account record is not changed here.
	/// </summary>
	private IEnumerator DoChangePassword(string oldPassword, string newPassword)
	{
		if (string.IsNullOrEmpty(oldPassword) || string.IsNullOrEmpty(newPassword))
		{
			if (OnServerResponded != null)
			{
				OnServerResponded.Invoke(Status.none);
			}

			yield break;
		}

		string url = "https://accounts.example/accounts/change_passwd/";

		WWWForm form = new WWWForm();

		form.AddField("old_password", oldPassword);
		form.AddField("new_password", newPassword);

		using (UnityWebRequest request = UnityWebRequest.Post(url, form))
		{
			SetTokens(request, true);

			Debug.Log("resetting user password ...");
			yield return request.SendWebRequest();

			if (request.isNetworkError || request.isHttpError)
			{
				Debug.Log(request.error);
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(Status.none);
				}
			}
			else
			{
				Debug.Log(request.downloadHandler.text);
				ServerResponse serverResponse = ObjectifyServerResponse(request.downloadHandler.text);

				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(serverResponse.GetStatus());
				}
			}
		}
	}

	private IEnumerator DoDeleteUser()
	{
		string url = "https://accounts.example/accounts/delete/";

		// UnityWebRequest.Delete attaches no download handler, so a buffer is added to read the
		// status body.
		using (UnityWebRequest request = UnityWebRequest.Delete(url))
		{
			request.downloadHandler = new DownloadHandlerBuffer();

			SetTokens(request, true);

			Debug.Log("trying to delete user ...");
			yield return request.SendWebRequest();

			if (request.isNetworkError || request.isHttpError)
			{
				Debug.Log(request.error);
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(Status.none);
				}
			}
			else
			{
				Debug.Log(request.downloadHandler.text);
				ServerResponse serverResponse = ObjectifyServerResponse(request.downloadHandler.text);

				// Success clears the same local state as logout.
				if (serverResponse.GetStatus() == Status.success)
				{
					account = null;
					PlayerPrefs.DeleteKey(accountKey);
					AccountsManager.ActiveProfile = null;
					sessionID = string.Empty;
				}
				if (OnServerResponded != null)
				{
					OnServerResponded.Invoke(serverResponse.GetStatus());
				}
			}
		}
	}

	/// <summary>
	/// Parses a Set-Cookie header loosely: spaces are removed, the text is split on commas and
	/// semicolons, and each piece is split on '='. "csrftoken=abc; Path=/" yields csrftoken mapped
	/// to "abc". A later duplicate key overwrites an earlier one. A missing header or key gives an
	/// empty string.
	/// </summary>
	private string GetCookie(string cookie_string, string key)
	{
		if (string.IsNullOrEmpty(cookie_string))
		{
			return string.Empty;
		}

		Dictionary<string, string> cookie_dict = new Dictionary<string, string>();
		char[] delimiterChars = { ',', ';' };

		string[] cookie_strings = cookie_string.Replace(" ", string.Empty).Split(delimiterChars);
		foreach (string cookie_pair in cookie_strings)
		{
			string[] tokens = cookie_pair.Split('=');
			if (tokens.Length > 1)
			{
				cookie_dict[tokens[0]] = tokens[1];
			}
		}

		string value;
		if (cookie_dict.TryGetValue(key, out value))
		{
			return value;
		}
		return string.Empty;
	}

	/// <summary>
	/// Without a token nothing is set, not even the session cookie. Otherwise the token goes into
	/// X-CSRFToken and the Cookie header, and sessionid is added for calls that need the session.
	/// </summary>
	private void SetTokens(UnityWebRequest unityWebRequest, bool includeSessionID=false)
	{
		if (string.IsNullOrEmpty(csrftoken))
		{
			return;
		}

		unityWebRequest.SetRequestHeader("X-CSRFToken", csrftoken);

		if (includeSessionID)
		{
			unityWebRequest.SetRequestHeader("Cookie", string.Format("csrftoken={0};sessionid={1}", csrftoken, sessionID));
		}
		else
		{
			unityWebRequest.SetRequestHeader("Cookie", string.Format("csrftoken={0}", csrftoken));
		}
	}

	/// <summary>
	/// A parse exception yields a fresh response whose status is none.
	/// </summary>
	private ServerResponse ObjectifyServerResponse(string json)
	{
		try
		{
			return JsonUtility.FromJson<ServerResponse>(json);
		}
		catch
		{
			return new ServerResponse();
		}
	}

	/// <summary>
	/// Lists the picture types that both upload and download accept; null marks any other
	/// extension, including uppercase ones such as ".PNG".
	/// </summary>
	private string GetMimeTypeByExtension(string extension)
	{
		switch (extension)
		{
			case ".png":
				return "image/png";
			case ".jpg":
			case ".jpeg":
				return "image/jpeg";
			default:
				return null;
		}
	}
}
