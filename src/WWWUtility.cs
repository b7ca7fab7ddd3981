using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Web requests that try again until their handler accepts the reply: the handler gets the
/// finished WWW and returns false to ask for another try.
/// </summary>
public static class WWWUtility
{
	/// <summary>
	/// Seconds between a failed try and the next.
	/// </summary>
	public const float RetryDelay = 3f;

	public static Job RepeatIfUnsucessfulJob(string url, Func<WWW, bool> onDone)
	{
		return RepeatIfUnsucessfulJob(url, null, onDone);
	}

	/// <summary>
	/// Posts the form (or gets the url without one) again every RetryDelay seconds until onDone
	/// returns true.
	/// </summary>
	public static Job RepeatIfUnsucessfulJob(string url, WWWForm form, Func<WWW, bool> onDone)
	{
		return Job.Make(RequestCoroutine(url, form, onDone, null));
	}

	/// <summary>
	/// Like RepeatIfUnsucessfulJob, but each failure shows the DialogPanel with a Retry button
	/// and tries again only when it is pressed; the two flags are the dialog's autoAnimateOut
	/// and colorBtns.
	/// </summary>
	public static Job DialogIfUnsucessfulJob(string url, WWWForm form, bool autoAnimateOut, bool colorBtns, Func<WWW, bool> onDone)
	{
		return Job.Make(RequestCoroutine(url, form, onDone, () => WaitForRetryCoroutine(autoAnimateOut, colorBtns)));
	}

	private static IEnumerator RequestCoroutine(string url, WWWForm form, Func<WWW, bool> onDone, Func<IEnumerator> waitAfterFailure)
	{
		while (true)
		{
			WWW www = form != null ? new WWW(url, form) : new WWW(url);
			while (!www.isDone)
				yield return null;
			bool accepted = onDone(www);
			www.Dispose();
			if (accepted)
				yield break;

			if (waitAfterFailure != null)
				yield return waitAfterFailure();
			else
				yield return new WaitForSeconds(RetryDelay);
		}
	}

	private static IEnumerator WaitForRetryCoroutine(bool autoAnimateOut, bool colorBtns)
	{
		DialogPanel dialog = SolvaraMonoSingletonPanel<DialogPanel>.Instance;
		bool retry = false;
		Action onRetry = () => retry = true;

		dialog.AnimateIn();
		dialog.UpdatePanel("Connection Error", "Could not reach the server. Please check your connection and try again.", "Retry", null, autoAnimateOut, colorBtns);
		dialog.OkBtn.OnClick += onRetry;
		while (!retry)
			yield return null;
		dialog.OkBtn.OnClick -= onRetry;
		if (dialog.IsShowing)
			dialog.AnimateOut(true);
	}
}
