// Stand-in for the UniWebView plug-in (an in-game web page view): there is no browser here. Load() prints
// "UniWebView: <url>" to standard output and reports the load complete in a later frame; the view keeps its
// settings and whether it is shown. With backButtonEnable, the Escape key asks OnWebViewShouldClose.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct UniWebViewEdgeInsets
{
	public int top, left, bottom, right;

	public UniWebViewEdgeInsets(int top, int left, int bottom, int right)
	{
		this.top = top;
		this.left = left;
		this.bottom = bottom;
		this.right = right;
	}
}

public static class UniWebViewHelper
{
	public static int screenWidth { get { return Screen.width; } }
	public static int screenHeight { get { return Screen.height; } }
}

public class UniWebView : MonoBehaviour
{
	readonly List<string> history = new List<string>();
	string loading;
	int loadFrame;

	public string url;
	public UniWebViewEdgeInsets insets;
	public bool autoShowWhenLoadComplete;
	public bool backButtonEnable = true;
	public bool loadOnStart;

	internal bool IsShown { get; private set; }
	internal bool ShowSpinnerWhenLoading { get; private set; }
	internal bool UseWideViewPort { get; private set; }

	public event Action<UniWebView, bool, string> OnLoadComplete;
	public event Func<UniWebView, bool> OnWebViewShouldClose;

	void Start()
	{
		if (loadOnStart) Load();
	}

	public void Load()
	{
		Console.WriteLine("UniWebView: " + url);
		loading = url;
		loadFrame = Time.frameCount;
	}

	void Update()
	{
		if (loading != null && Time.frameCount > loadFrame)
		{
			string done = loading;
			loading = null;
			bool success = !string.IsNullOrEmpty(done);
			if (success) history.Add(done);
			if (success && autoShowWhenLoadComplete) Show();
			if (OnLoadComplete != null) OnLoadComplete(this, success, success ? null : "No url to load");
		}
		else if (loading == null && IsShown && backButtonEnable && Input.GetKeyDown(KeyCode.Escape) && OnWebViewShouldClose != null && OnWebViewShouldClose(this))
		{
			Hide();
		}
	}

	public void Show() { IsShown = true; }
	public void Hide() { IsShown = false; }

	public void GoBack()
	{
		if (history.Count < 2) return;
		history.RemoveAt(history.Count - 1);
		url = history[history.Count - 1];
		history.RemoveAt(history.Count - 1);
		Load();
	}

	// Nothing is cached: no page is fetched.
	public void CleanCache() { }

	public void SetShowSpinnerWhenLoading(bool show) { ShowSpinnerWhenLoading = show; }
	public void SetUseWideViewPort(bool use) { UseWideViewPort = use; }
}
