using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The server clock. The server's unix time is pulled once the persistent data is loaded, then
/// advanced with the real time since the pull, so it keeps running while the game is paused or
/// slowed down. Reset pulls it again.
/// </summary>
public class GeneralService : SolvaraMonoSingleton<GeneralService>
{
	public class ServerTimeReturnData : ServerCall.Reply
	{
		public int Timestamp;
	}

	int _timestampAtPull = 0;
	float _realtimeAtPull;

	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(this);
	}

	public bool IsServerClockLoaded
	{
		get { return _timestampAtPull > 0; }
	}

	/// <summary>
	/// Server unix time in seconds; zero until the clock is loaded.
	/// </summary>
	public int ServerTimestamp
	{
		get
		{
			if (!IsServerClockLoaded)
			{
				return 0;
			}
			return _timestampAtPull + (int)(Time.realtimeSinceStartup - _realtimeAtPull);
		}
	}

	/// <summary>
	/// The server time once it is loaded, else the device's clock.
	/// </summary>
	public int TryGetServerTime
	{
		get { return IsServerClockLoaded ? ServerTimestamp : Utility.DateTimeToUnixTimestamp(DateTime.UtcNow); }
	}

	public void Reset()
	{
		_timestampAtPull = 0;
		StartCoroutine(Start());
	}

	IEnumerator Start()
	{
		while (!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised)
		{
			yield return null;
		}

		ServerCall.Send<ServerTimeReturnData>("/generalServerTime.php", null, (reply, error) =>
		{
			if (reply != null)
			{
				_realtimeAtPull = Time.realtimeSinceStartup;
				_timestampAtPull = reply.Timestamp;
			}
		});
	}
}
