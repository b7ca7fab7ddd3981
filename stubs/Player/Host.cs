// The host: plays the part of the Unity player and of the user. It starts the game's server stand-in in-process
// (unless GAME_SERVER_URL names one already), registers the scene table, loads scene 0, runs frames and carries out
// typed commands: tap NAME, type NAME TEXT, drag X1 Y1 X2 Y2, key KEY, wait SECONDS, screen, quit. The screen gives a
// battle disc's button with the disc's place in pixels ("at X Y"), where a drag that aims it starts.
// The tests drive the game through this same class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.StandIn;

namespace Player
{
	public sealed class Host : IDisposable
	{
		/// <summary>Simulated seconds run after each command, so its effects show.</summary>
		public float Settle = 0.5f;
		object _server;

		/// <summary>The game server's address the game was given.</summary>
		public string ServerUrl { get; private set; }
		/// <summary>True once the game called Application.Quit() or the user typed quit.</summary>
		public bool Quit { get; private set; }

		/// <summary>Starts the server (or joins GAME_SERVER_URL), loads scene 0 and lets it start up.</summary>
		public Host Start(float startupSeconds = 1f)
		{
			ServerUrl = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
			if (string.IsNullOrEmpty(ServerUrl))
			{
				// The server stand-in is optional at build time: it is found by name, so the host runs without it.
				Type server = Type.GetType("GameServer.Server, GameServer");
				MethodInfo start = server == null ? null : server.GetMethod("Start", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
				if (start != null)
				{
					_server = start.Invoke(null, null);
					ServerUrl = (string)_server.GetType().GetProperty("Url").GetValue(_server);
					Environment.SetEnvironmentVariable("GAME_SERVER_URL", ServerUrl);
				}
				else Console.Error.WriteLine("Player: GameServer.Server is not built; the game runs without its server.");
			}
			List<string> missing = SceneTable.Register();
			if (missing.Count > 0) Console.Error.WriteLine("Player: not built yet, skipped: " + string.Join(", ", missing));
			Engine.LoadScene(0);
			Engine.RunFor(startupSeconds);
			return this;
		}

		public void Dispose()
		{
			Engine.Reset();
			if (_server != null)
			{
				_server.GetType().GetMethod("Stop", Type.EmptyTypes).Invoke(_server, null);
				Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
				_server = null;
			}
		}

		/// <summary>Carries out one typed command and returns what it prints.</summary>
		public string Execute(string line)
		{
			string[] w = (line ?? "").Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (w.Length == 0) return "";
			string result;
			try
			{
				switch (w[0].ToLowerInvariant())
				{
					case "tap": result = w.Length > 1 ? Tap(w[1]) : "usage: tap NAME"; break;
					case "type": result = w.Length > 1 ? TypeText(w[1], w.Length > 2 ? line.Trim().Substring(line.Trim().IndexOf(w[1], 5) + w[1].Length).Trim() : "") : "usage: type NAME TEXT"; break;
					case "drag":
						if (w.Length < 5) return "usage: drag X1 Y1 X2 Y2";
						result = Drag(F(w[1]), F(w[2]), F(w[3]), F(w[4]));
						break;
					case "key": result = w.Length > 1 ? Key(w[1]) : "usage: key KEY"; break;
					case "wait":
						Engine.RunFor(w.Length > 1 ? F(w[1]) : Settle);
						result = "waited " + (w.Length > 1 ? w[1] : Settle.ToString(CultureInfo.InvariantCulture)) + " s";
						break;
					case "screen": return Screen();
					// Leaving the app puts it away first (OnApplicationPause(true)), as the phone does.
					case "quit": Engine.SendApplicationPause(true); Quit = true; return "bye";
					default: return "unknown command: " + w[0] + " (tap, type, drag, key, wait, screen, quit)";
				}
			}
			catch (FormatException) { return "bad number in: " + line; }
			if (Engine.QuitRequested) { Quit = true; result += "\nthe game quit"; }
			return result;
		}

		static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

		void RunSettle() { Engine.RunFor(Settle); if (Engine.QuitRequested) Quit = true; }

		/// <summary>True when the object's path ends with the given one; a step matches an object's name or the
		/// class name of one of its scripts (so "LoginPanel/_guestLoginBtn" finds a made-on-demand panel too).</summary>
		static bool Matches(GameObject g, string path)
		{
			string[] parts = path.Split('/');
			Transform t = g.transform;
			for (int i = parts.Length - 1; i >= 0; i--, t = t.parent)
			{
				if (t == null) return false;
				string p = parts[i];
				if (t.name != p && !t.gameObject.GetComponents<Component>().Any(c => c.GetType().Name == p)) return false;
			}
			return true;
		}

		static List<T> Shown<T>(string name) where T : Component
		{
			return Engine.AllGameObjects().Where(g => IsShown(g) && Matches(g, name))
				.Select(g => g.GetComponents<T>().FirstOrDefault()).Where(c => c != null).ToList();
		}

		/// <summary>Active, and not on a panel that is closed (closed panels stay active, off the screen).</summary>
		static bool IsShown(GameObject g)
		{
			if (!g.activeInHierarchy) return false;
			Type panelBase = SceneTable.Resolve("PanelBase");
			for (Transform t = g.transform; t != null; t = t.parent)
			{
				Component panel = t.gameObject.GetComponents<Component>().FirstOrDefault(c => panelBase.IsInstanceOfType(c));
				if (panel != null && !(bool)panelBase.GetProperty("IsShowing").GetValue(panel)) return false;
			}
			return true;
		}

		/// <summary>The front-most of several matches (smallest z), the latest made on a tie.</summary>
		static T Front<T>(List<T> all) where T : Component
		{
			T best = null;
			foreach (T c in all) if (best == null || c.transform.position.z <= best.transform.position.z) best = c;
			return best;
		}

		string Tap(string name)
		{
			tk2dUIItem item = Front(Shown<tk2dUIItem>(name).Where(i => i.enabled).ToList());
			if (item == null) return "no shown button " + name;
			if (!tk2dUIManager.Instance.InputEnabled) return "input is off; " + name + " not tapped";
			Vector3 at = Camera.main.WorldToScreenPoint(item.transform.position);
			Engine.SetPointer(at, true);
			Engine.RunFrame();
			// As in Unity, an exception in a handler is logged and the game goes on.
			try { item.SimulateClick(); } catch (Exception e) { Debug.LogException(e); }
			Engine.SetPointer(at, false);
			RunSettle();
			return "tapped " + Engine.PathOf(item.gameObject);
		}

		string TypeText(string name, string text)
		{
			tk2dUITextInput input = Front(Shown<tk2dUITextInput>(name));
			if (input != null)
			{
				try { input.Text = text; } catch (Exception e) { Debug.LogException(e); }
				RunSettle();
				return "typed into " + Engine.PathOf(input.gameObject);
			}
			UnityEngine.UI.InputField field = Front(Shown<UnityEngine.UI.InputField>(name));
			if (field == null) return "no shown text field " + name;
			field.ActivateInputField();
			field.text = text;
			field.EndEdit();
			RunSettle();
			return "typed into " + Engine.PathOf(field.gameObject);
		}

		string Drag(float x1, float y1, float x2, float y2)
		{
			const int steps = 10;
			Engine.SetPointer(new Vector3(x1, y1, 0), true);
			Engine.RunFrame();
			for (int i = 1; i <= steps; i++)
			{
				Engine.SetPointer(new Vector3(x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps, 0), true);
				Engine.RunFrame();
			}
			Engine.SetPointer(new Vector3(x2, y2, 0), false);
			RunSettle();
			return "dragged";
		}

		string Key(string name)
		{
			KeyCode key;
			if (!Enum.TryParse(name, true, out key)) return "unknown key " + name;
			Engine.PressKey(key);
			RunSettle();
			return "pressed " + key;
		}

		/// <summary>The screen, in text: each shown panel with its texts, text fields and buttons.</summary>
		public string Screen()
		{
			Type panelBase = SceneTable.Resolve("PanelBase");
			var groups = new List<KeyValuePair<GameObject, List<string>>>();
			foreach (GameObject g in Engine.AllGameObjects())
			{
				if (!IsShown(g)) continue;
				var lines = new List<string>();
				foreach (Component c in g.GetComponents<Component>())
				{
					tk2dTextMesh tm = c as tk2dTextMesh;
					UnityEngine.UI.Text ut = c as UnityEngine.UI.Text;
					if (tm != null && tm.text.Length > 0) lines.Add("text " + "{0}: " + Quote(tm.shownText));
					else if (ut != null && ut.text.Length > 0) lines.Add("text " + "{0}: " + Quote(ut.text));
					else if (c is tk2dUITextInput) lines.Add("field {0}: " + Quote(((tk2dUITextInput)c).Text));
					else if (c is UnityEngine.UI.InputField) lines.Add("field {0}: " + Quote(((UnityEngine.UI.InputField)c).text));
					else if (c is tk2dUIItem && ((tk2dUIItem)c).enabled) lines.Add("button {0}" + DiscAt(g));
				}
				if (lines.Count == 0) continue;
				GameObject panel = g;
				for (Transform t = g.transform; t != null; t = t.parent)
				{
					panel = t.gameObject;
					if (panelBase != null && t.gameObject.GetComponents<Component>().Any(x => panelBase.IsInstanceOfType(x))) break;
				}
				int gi = groups.FindIndex(p => p.Key == panel);
				if (gi < 0) { groups.Add(new KeyValuePair<GameObject, List<string>>(panel, new List<string>())); gi = groups.Count - 1; }
				string rel = g == panel ? "." : Engine.PathOf(g).Substring(Engine.PathOf(panel).Length + 1);
				foreach (string l in lines) groups[gi].Value.Add("  " + string.Format(l, rel));
			}
			var sb = new StringBuilder();
			sb.Append("== ").Append(Application.loadedLevelName).Append(" (t=").Append(Time.realtimeSinceStartup.ToString("0.00", CultureInfo.InvariantCulture)).Append(" s)");
			foreach (var p in groups)
			{
				sb.Append('\n').Append('[').Append(PanelName(p.Key)).Append(']');
				foreach (string l in p.Value) sb.Append('\n').Append(l);
			}
			return sb.ToString();
		}

		/// <summary>For a battle disc (a unit or creep), where it is on the screen, in pixels: what a drag starts from.</summary>
		static string DiscAt(GameObject g)
		{
			Type unit = SceneTable.Resolve("UnitEntity");
			for (Transform t = g.transform; unit != null && t != null; t = t.parent)
				if (t.gameObject.GetComponents<Component>().Any(x => unit.IsInstanceOfType(x)))
				{
					Vector3 p = Camera.main.WorldToScreenPoint(t.position);
					return string.Format(CultureInfo.InvariantCulture, " at {0:0} {1:0}", p.x, p.y);
				}
			return "";
		}

		static string PanelName(GameObject g)
		{
			Component script = g.GetComponents<Component>().FirstOrDefault(c => c is MonoBehaviour && c.GetType().Assembly == typeof(SolvaraMonoBehaviour).Assembly);
			return script != null && g.name != script.GetType().Name ? script.GetType().Name + " (" + g.name + ")" : g.name;
		}

		static string Quote(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\"", "\\\"") + "\""; }
	}
}
