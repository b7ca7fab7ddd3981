// Stands in for Unity's Application, Time (simulated), Input (fed by the host through Engine.SetPointer/PressKey),
// Screen (640 x 1136), Debug (to standard error), PlayerPrefs and the data folder (setting GAME_DATA_DIR),
// TouchScreenKeyboard (none on this device) and the platform enums. A development build (Debug.isDebugBuild) unless
// the setting GAME_DEBUG_BUILD is 0 (a release build: the game then keeps its downloaded bundles between starts).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public enum RuntimePlatform { OSXEditor = 0, WindowsEditor = 7, IPhonePlayer = 8, Android = 11 }
	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
	public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, A = 97, H = 104, F10 = 291 }

	public static class Application
	{
		static string _dataDir;
		internal static string DataDir
		{
			get
			{
				if (_dataDir == null)
				{
					string d = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
					_dataDir = string.IsNullOrEmpty(d) ? Path.Combine(Path.GetTempPath(), "monster-battle-data") : Path.GetFullPath(d);
					Directory.CreateDirectory(_dataDir);
				}
				return _dataDir;
			}
			set { _dataDir = value; }
		}
		/// <summary>
		/// Fixed to Android on any machine, whereas Unity reports the platform actually running.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
		public static bool isEditor { get { return false; } }
		public static string dataPath { get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); } }
		public static string persistentDataPath { get { return DataDir; } }
		public static NetworkReachability internetReachability
		{
			get { return Engine.NetworkReachable ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable; }
		}
		public static int targetFrameRate { get; set; } = -1;
		public static int loadedLevel { get { return Engine.LoadedLevel; } }
		public static string loadedLevelName { get { return Engine.LoadedLevelName; } }
		public static void LoadLevel(int index) { Engine.LoadScene(index); }
		public static void LoadLevel(string name) { Engine.LoadScene(name); }
		public static AsyncOperation LoadLevelAsync(string name) { return Engine.LoadSceneAsync(Engine.SceneIndex(name)); }
		public static void OpenURL(string url)
		{
			Engine.OpenedUrls.Add(url);
			Console.Out.WriteLine("OpenURL: " + url);
		}
		public static void Quit() { Engine.QuitRequested = true; }
	}

	public static class Time
	{
		internal static float _time, _dt, _fixedTime, _unscaled, _unscaledDt, _levelLoad;
		internal static bool _inFixed;
		internal static int _frame;
		public const float Step = 0.02f;
		public static float time { get { return _inFixed ? _fixedTime : _time; } }
		public static float deltaTime { get { return _inFixed ? fixedDeltaTime : _dt; } }
		public static float fixedDeltaTime { get; set; } = Step;
		public static float fixedTime { get { return _fixedTime; } }
		public static float unscaledDeltaTime { get { return _unscaledDt; } }
		public static float realtimeSinceStartup { get { return _unscaled; } }
		public static float timeSinceLevelLoad { get { return time - _levelLoad; } }
		public static int frameCount { get { return _frame; } }
		public static float timeScale { get; set; } = 1f;
	}

	public static class Screen
	{
		public static int width { get { return 640; } }
		public static int height { get { return 1136; } }
	}

	public static class Input
	{
		internal static Vector3 _pointer;
		internal static bool _down, _wasDown, _downEdge;
		internal static readonly HashSet<KeyCode> _keys = new HashSet<KeyCode>(), _nextKeys = new HashSet<KeyCode>();

		internal static void BeginFrame()
		{
			_downEdge = _down && !_wasDown;
			_wasDown = _down;
			_keys.Clear();
			_keys.UnionWith(_nextKeys);
			_nextKeys.Clear();
		}
		public static Vector3 mousePosition { get { return _pointer; } }
		/// <summary>
		/// Only button 0 is ever down in this stub; Unity also reports the right (1) and middle (2)
		/// buttons.
		/// </summary>
		public static bool GetMouseButton(int button) { return button == 0 && _down; }
		public static bool GetMouseButtonDown(int button) { return button == 0 && _downEdge; }
		public static bool GetKeyDown(KeyCode key) { return _keys.Contains(key); }
	}

	public static class Debug
	{
		public static bool isDebugBuild { get { return Environment.GetEnvironmentVariable("GAME_DEBUG_BUILD") != "0"; } }
		public static void Log(object message) { Write("", message); }
		public static void LogWarning(object message) { Write("Warning: ", message); }
		public static void LogError(object message) { Write("Error: ", message); }
		public static void LogException(Exception e) { Write("Exception: ", e); }
		public static void DrawLine(Vector3 start, Vector3 end) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
		static void Write(string kind, object message)
		{
			if (Engine.Quiet) return;
			Console.Error.WriteLine(kind + (message == null ? "Null" : message.ToString()));
		}
	}

	/// <summary>Kept as JSON in PlayerPrefs.json of the data folder; written on every change and on Save.</summary>
	public static class PlayerPrefs
	{
		static Dictionary<string, object> _prefs;
		static string FilePath { get { return Path.Combine(Application.DataDir, "PlayerPrefs.json"); } }
		static Dictionary<string, object> Prefs
		{
			get
			{
				if (_prefs == null)
					_prefs = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) : new Dictionary<string, object>();
				return _prefs;
			}
		}
		internal static void ClearCache() { _prefs = null; }
		static void Set(string key, object v) { Prefs[key] = v; Save(); }
		static object Get(string key) { object v; return Prefs.TryGetValue(key, out v) ? v : null; }
		public static void SetString(string key, string value) { Set(key, value); }
		public static string GetString(string key) { return GetString(key, ""); }
		public static string GetString(string key, string defaultValue) { object v = Get(key); return v is string ? (string)v : defaultValue; }
		public static bool HasKey(string key) { return Prefs.ContainsKey(key); }
		public static void DeleteKey(string key) { if (Prefs.Remove(key)) Save(); }
		public static void Save() { File.WriteAllText(FilePath, JsonConvert.SerializeObject(Prefs)); }
	}

	public class TouchScreenKeyboard
	{
		public static bool isSupported { get { return false; } }
		public string text { get; set; } = "";
	}
}
