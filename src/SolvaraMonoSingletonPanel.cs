/*
 * Lazy singleton access for panel components. Instance returns the cached component, or else finds
 * one in the scene, or else creates a new GameObject carrying T. It calls InstanceContructor
 * whenever it has just resolved a component. Reference returns the cache without searching or
 * creating. Awake registers the first awakened instance, and OnDestroy clears the cache.
 */
using UnityEngine;

public abstract class SolvaraMonoSingletonPanel<T> : PanelBase where T : SolvaraMonoSingletonPanel<T>
{
	protected static T _instance = null;
	
	public static T Instance 
	{
		get 
		{
			// Unity's overloaded equality makes a destroyed component compare equal to null, so a
			// stale cache triggers a new search.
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
				
				if (_instance != null)
				{
					// Runs only when Instance resolves the reference, not when Awake registered
					// it.
					_instance.InstanceContructor();
				}
			}
			return _instance;
		}
	}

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
		// Cleared unconditionally, even when the destroyed object was not the registered instance.
		_instance = null;
	}

	protected virtual void InstanceContructor()
	{
	}
}
