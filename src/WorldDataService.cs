using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The worlds with their chapters and stages, pulled once the persistent data is loaded (only when
/// the server has a newer version than the saved one), then the chapters' pictures. Pictures are
/// kept in memory by url once downloaded. Reset pulls the worlds again.
/// </summary>
public class WorldDataService : SolvaraMonoSingleton<WorldDataService>
{
	class WorldDataReturnCall : ServerCall.Reply
	{
		public int Timestamp;
		public int Version;
		public WorldData[] Worlds;
	}

	bool _isWorldDataPulled;
	int _imagesPending = -1;
	readonly Dictionary<string, Texture2D> _images = new Dictionary<string, Texture2D>();

	public bool IsWorldDataPulled
	{
		get { return _isWorldDataPulled; }
	}

	public bool IsChapterImagesLoaded
	{
		get { return _imagesPending == 0; }
	}

	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(this);
	}

	public void Reset()
	{
		_isWorldDataPulled = false;
		_imagesPending = -1;
		StartCoroutine(Start());
	}

	IEnumerator Start()
	{
		while (!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised)
		{
			yield return null;
		}

		Hashtable data = new Hashtable();
		data["dataVersion"] = SolvaraMonoSingleton<PersistentDataController>.Instance.LocalFileVersions.WorldData;
		ServerCall.Send<WorldDataReturnCall>("/dataWorlds.php", data, (reply, error) =>
		{
			if (reply == null)
			{
				return;
			}
			if (reply.Worlds != null)
			{
				SolvaraMonoSingleton<PersistentDataController>.Instance.Worlds = reply.Worlds;
			}
			SolvaraMonoSingleton<PersistentDataController>.Instance.LocalFileVersions.WorldData = reply.Version;
			SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
			_isWorldDataPulled = true;
			LoadChapterImages();
		});
	}

	void LoadChapterImages()
	{
		List<string> urls = new List<string>();
		WorldData[] worlds = SolvaraMonoSingleton<PersistentDataController>.Instance.Worlds;
		for (int i = 0; i < worlds.Length; i++)
		{
			for (int j = 0; worlds[i].Chapters != null && j < worlds[i].Chapters.Length; j++)
			{
				string url = worlds[i].Chapters[j].DisplayImageUrl;
				if (!string.IsNullOrEmpty(url) && !urls.Contains(url))
				{
					urls.Add(url);
				}
			}
		}

		_imagesPending = urls.Count;
		for (int i = 0; i < urls.Count; i++)
		{
			GetImageFromCacheOrDownload(urls[i], (url, texture) => { _imagesPending--; });
		}
	}

	/// <summary>
	/// Answers with the picture at the url (a path on the web server, or a full address), or with
	/// null when it can't be had.
	/// </summary>
	public void GetImageFromCacheOrDownload(string url, Action<string, Texture2D> onComplete)
	{
		Texture2D texture;
		if (string.IsNullOrEmpty(url) || _images.TryGetValue(url, out texture))
		{
			onComplete(url, string.IsNullOrEmpty(url) ? null : _images[url]);
			return;
		}

		string fullUrl = url.StartsWith("/") ? GameGlobals.WebServerAddrHttp + url : url;
		WWWUtility.RepeatIfUnsucessfulJob(fullUrl, (www) =>
		{
			texture = www.error == null ? www.texture : null;
			if (texture != null)
			{
				_images[url] = texture;
			}
			else
			{
				Debug.LogWarning("Image " + url + " could not be loaded: " + www.error);
			}
			onComplete(url, texture);
			return true;
		});
	}
}
