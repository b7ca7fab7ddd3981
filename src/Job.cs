using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// A coroutine that runs on a hidden runner kept across scene loads, so it lives on after the
/// object that made it; it can be polled (Running, Completed), killed, and reports its end.
/// </summary>
public class Job
{
	/// <summary>
	/// Raised once when the job ends; the argument is true when it was killed.
	/// </summary>
	public event Action<bool> jobComplete;

	static JobRunner _runner;

	readonly IEnumerator _coroutine;
	Coroutine _handle;
	bool _running;

	public bool Running
	{
		get { return _running; }
	}

	/// <summary>
	/// True once the job has ended, by finishing or by Kill.
	/// </summary>
	public bool Completed
	{
		get { return !_running; }
	}

	Job(IEnumerator coroutine)
	{
		_coroutine = coroutine;
	}

	/// <summary>
	/// Starts the coroutine at once; it runs up to its first yield before this returns.
	/// </summary>
	public static Job Make(IEnumerator coroutine)
	{
		if (!_runner)
		{
			GameObject go = new GameObject("JobRunner");
			UnityEngine.Object.DontDestroyOnLoad(go);
			_runner = go.AddComponent<JobRunner>();
		}
		Job job = new Job(coroutine);
		job._running = true;
		job._handle = _runner.StartCoroutine(job.Work());
		return job;
	}

	public void Kill()
	{
		if (!_running)
			return;
		if (_runner)
			_runner.StopCoroutine(_handle);
		End(true);
	}

	IEnumerator Work()
	{
		while (_running && _coroutine.MoveNext())
			yield return _coroutine.Current;
		if (_running)
			End(false);
	}

	void End(bool killed)
	{
		_running = false;
		if (jobComplete != null)
			jobComplete(killed);
	}

	class JobRunner : MonoBehaviour
	{
	}
}
