using UnityEngine;

/// <summary>
/// Singleton base for managers and services: looks up a scene instance, creating one if none exists.
/// </summary>
public abstract class SolvaraMonoSingleton<T> : SolvaraMonoBehaviour where T : SolvaraMonoSingleton<T>
{
	protected static T _instance = null;
	
	public static T Instance 
	{
		get 
		{
			if (_instance == null) 
			{
				//Search in the scene
				_instance = FindObjectOfType(typeof(T)) as T;
				if (_instance == null) 
				{
					//Still not existing, create an instance
					if (Debug.isDebugBuild)
					{
						Debug.Log("No instance of " + typeof (T) + ", a new one is created.");
					}
					_instance = new GameObject("Temp Instance of " + typeof(T), 
						                           typeof (T)).GetComponent<T>();
					if (_instance == null) 
					{
						if (Application.isEditor)
						{
							Debug.LogError("Problem during the creation of " + typeof(T));
						}
					}
				}
			}
			return _instance;
		}
	}

	/// <summary>
	/// Returns the current instance without searching or creating one, so it can be null.
	/// </summary>
	public static T Reference
	{
		get
		{
			return _instance;
		}
	}
	
	protected virtual void Awake()
	{
		if (_instance == null)
		{
			_instance = this as T;
		}
	}
	
	protected virtual void OnDestroy()
	{
		// A second copy destroyed at start-up (e.g. a kept manager met again in a reloaded scene)
		// leaves the live instance in place.
		if (_instance == this)
		{
			_instance = null;
		}
	}
}
