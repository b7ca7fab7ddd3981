using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Prime31;
using UnityEngine;

/// <summary>
/// The game's wrapper of the Facebook plug-in: sign-in, the player's profile, the friends that can
/// be invited, app requests, pictures and sharing.
/// </summary>
public class SolvaraFacebook : SolvaraMonoSingleton<SolvaraFacebook>
{
	FacebookMeResult _me;
	readonly Dictionary<string, Texture2D> _pictures = new Dictionary<string, Texture2D>();

	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(this);
	}

	public bool InitAndLoggedIn
	{
		get { return FacebookSignIn.IsLoggedIn; }
	}

	/// <summary>
	/// Signs in unless already signed in; onComplete tells whether the player is signed in.
	/// </summary>
	public void InitAndLogin(Action<bool> onComplete)
	{
		if (FacebookSignIn.IsLoggedIn)
		{
			onComplete(true);
			return;
		}

		Action opened = null;
		Action<P31Error> failed = null;
		opened = () =>
		{
			FacebookManager.sessionOpenedEvent -= opened;
			FacebookManager.loginFailedEvent -= failed;
			onComplete(true);
		};
		failed = (error) =>
		{
			FacebookManager.sessionOpenedEvent -= opened;
			FacebookManager.loginFailedEvent -= failed;
			Debug.LogWarning("Facebook login failed: " + error);
			onComplete(false);
		};
		FacebookManager.sessionOpenedEvent += opened;
		FacebookManager.loginFailedEvent += failed;
		FacebookSignIn.Login();
	}

	/// <summary>
	/// The signed-in player's id and name (the error text is null on success); useCached answers
	/// with the profile already fetched, if any.
	/// </summary>
	public void GetMe(Action<string, FacebookMeResult> onComplete, bool useCached = true)
	{
		if (useCached && _me != null && FacebookSignIn.IsLoggedIn)
		{
			onComplete(null, _me);
			return;
		}
		FacebookSignIn.GetMe((error, me) =>
		{
			if (error == null)
			{
				_me = me;
			}
			onComplete(error, me);
		});
	}

	public void GetInvitableFriends(Action<string, FacebookNonAppFriendsResult> onComplete)
	{
		FacebookSignIn.GetInvitableFriends((error, json) =>
		{
			FacebookNonAppFriendsResult result = error == null ? JsonConvert.DeserializeObject<FacebookNonAppFriendsResult>(json) : null;
			onComplete(error, result);
		});
	}

	/// <summary>
	/// Downloads a profile picture once; an empty url has no picture.
	/// </summary>
	public void GetFacebookPictureAtUrl(string url, Action<string, Texture2D> onComplete)
	{
		Texture2D picture;
		if (string.IsNullOrEmpty(url))
		{
			return;
		}
		if (_pictures.TryGetValue(url, out picture))
		{
			onComplete(url, picture);
			return;
		}
		WWWUtility.RepeatIfUnsucessfulJob(url, (www) =>
		{
			if (www.error != null)
			{
				Debug.LogWarning("Facebook picture " + url + ": " + www.error);
				return true;
			}
			_pictures[url] = www.texture;
			onComplete(url, www.texture);
			return true;
		});
	}

	public void SendInvitations(string[] friendIds)
	{
		FacebookSignIn.SendAppRequest("Come and battle with me in Battle Spheres!", friendIds);
	}

	/// <summary>
	/// Shares a post about the game, signing in first when needed.
	/// </summary>
	public void ShareScreenshot()
	{
		InitAndLogin((success) =>
		{
			if (success)
			{
				FacebookSignIn.Share("Look at my new unit in Battle Spheres! " + GameGlobals.APP_STORE_URL);
			}
		});
	}
}
