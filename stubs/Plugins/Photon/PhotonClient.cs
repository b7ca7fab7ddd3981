// Stand-in for the Photon client's link to the Photon cloud: the stand-in's own relay client. Each frame a driver
// (a hidden MonoBehaviour created on demand, kept across scene loads) applies the reply to the last request (waiting
// for it where it isn't in yet; a loopback call takes a moment) and posts the operations queued since, or an empty
// poll, to {GAME_SERVER_URL}/photon/sync on a background task:
//   request  {"session": "<id>", "ops": [{"op": "connect"|"name"|"create"|"join"|"joinRandom"|"leave"|"setProps"|
//             "setRoom"|"rpc"|"disconnect", ...}]}
//   reply    {"events": [{"ev": "joinedLobby"|"joined"|"left"|"failed"|"playerJoined"|"playerLeft"|
//             "master"|"props"|"rpc"|"disconnected", ...}]}
// Events are applied in order, and their Photon callbacks are sent to SendMonoMessageTargets (every MonoBehaviour
// when it is null). Values cross as typed JSON (see Enc/Dec) so ints, floats, strings, bools, Vector2/3, arrays and
// tables come back as the types that were sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Hashtable = ExitGames.Client.Photon.Hashtable;

/// <summary>
/// Holds the client state that PhotonNetwork, Room and PhotonPlayer read and change: peer state,
/// room, master id and players. It turns their queued operations and the relay's replies into that
/// state. Pump runs once a frame from PhotonDriver: it waits on the previous post, applies the
/// returned events through Apply, retries held RPCs before and after them, then posts the next
/// batch. A failed post becomes a connectFailed or disconnected event. Both of those clear the
/// session through Reset, so Send and Post do nothing until Connect runs again.
/// </summary>
internal static class PhotonClient
{
	const int RpcWaitFrames = 500;  // an RPC whose target view doesn't exist yet is kept this many frames
	static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

	internal static PeerState state = PeerState.Disconnected;
	internal static Room room;
	internal static int masterId;
	internal static readonly PhotonPlayer localPlayer = new PhotonPlayer(-1, string.Empty, true);
	internal static readonly Dictionary<int, PhotonPlayer> others = new Dictionary<int, PhotonPlayer>();

	static string url, session;
	static List<JObject> outbox = new List<JObject>();
	static readonly List<JObject> inbox = new List<JObject>();
	static readonly List<KeyValuePair<JObject, int>> waitingRpcs = new List<KeyValuePair<JObject, int>>();
	static Task<string> inflight;
	static PhotonDriver driver;
	static PosixSignalRegistration[] exitSignals;
	static int frame;

	internal static bool Connect(string gameVersion)
	{
		if (state != PeerState.Disconnected)
		{
			Debug.LogWarning("ConnectUsingSettings: already connected");
			return false;
		}
		EnsureDriver();
		state = PeerState.Connecting;
		string baseUrl = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
		if (string.IsNullOrEmpty(baseUrl))
		{
			Debug.LogError("Photon: GAME_SERVER_URL is not set; can't connect");
			inbox.Add(new JObject { ["ev"] = "connectFailed" });
			return false;
		}
		url = baseUrl.TrimEnd('/') + "/photon/sync";
		session = Guid.NewGuid().ToString("N");
		outbox.Clear();
		Send("connect", "name", localPlayer.name, "version", gameVersion ?? "", "props", Enc(localPlayer.customProperties));
		if (exitSignals == null)
		{
			// Leave the room when the process ends, so that the others see this player go at once.
			AppDomain.CurrentDomain.ProcessExit += (s, e) => LeaveOnExit();
			exitSignals = new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT, PosixSignal.SIGHUP }
				.Select(sig => PosixSignalRegistration.Create(sig, c => LeaveOnExit())).ToArray();
		}
		return true;
	}

	internal static bool ReadyFor(string op)
	{
		if (state == PeerState.JoinedLobby) return true;
		Debug.LogError(op + " failed: the client is " + state + ", not in a lobby");
		return false;
	}

	// Queues an operation; pairs of name, value follow the op's name.
	internal static void Send(string op, params object[] nameValues)
	{
		if (session == null || (state == PeerState.Disconnected)) return;
		var o = new JObject { ["op"] = op };
		for (int i = 0; i + 1 < nameValues.Length; i += 2)
			o[(string)nameValues[i]] = nameValues[i + 1] as JToken ?? JToken.FromObject(nameValues[i + 1] ?? JValue.CreateNull());
		outbox.Add(o);
		EnsureDriver();
	}

	internal static void SendNow()
	{
		if (inflight == null) Post();
	}

	static void EnsureDriver()
	{
		if (driver != null) return;
		var go = new GameObject("PhotonStandIn");
		UnityEngine.Object.DontDestroyOnLoad(go);
		driver = go.AddComponent<PhotonDriver>();
	}

	static void Post()
	{
		if (session == null) return;
		var body = new JObject { ["session"] = session, ["ops"] = new JArray(outbox) };
		outbox = new List<JObject>();
		string target = url;
		inflight = Task.Run(async () =>
		{
			using (var content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json"))
			using (var reply = await http.PostAsync(target, content))
			{
				reply.EnsureSuccessStatusCode();
				return await reply.Content.ReadAsStringAsync();
			}
		});
	}

	// Once a frame, from the driver.
	internal static void Pump()
	{
		frame++;
		if (inflight != null)
		{
			var task = inflight;
			inflight = null;
			try
			{
				// Unlike PUN, whose networking does not stall the game loop, this waits on the
				// main thread for the previous reply, for up to the client's ten-second timeout.
				task.Wait();
				foreach (JObject ev in (JArray)JObject.Parse(task.Result)["events"]) inbox.Add(ev);
			}
			catch (Exception e)
			{
				Debug.LogError("Photon: lost the relay: " + (e.InnerException ?? e).Message);
				inbox.Add(new JObject { ["ev"] = state == PeerState.Connecting ? "connectFailed" : "disconnected" });
			}
		}
		DeliverWaitingRpcs();
		var events = inbox.ToList();
		inbox.Clear();
		foreach (var ev in events) Apply(ev);
		DeliverWaitingRpcs();
		if (session != null) Post();
	}

	static void Apply(JObject ev)
	{
		switch ((string)ev["ev"])
		{
			case "joinedLobby":
				state = PeerState.JoinedLobby;
				Callback("OnJoinedLobby");
				break;
			case "joined":
			{
				var r = (JObject)ev["room"];
				room = new Room { name = (string)r["name"], isOpen = (bool)r["open"], isVisible = (bool)r["visible"] };
				foreach (var kv in DecTable(r["props"])) room.props[kv.Key] = kv.Value;
				localPlayer.ID = (int)ev["actor"];
				masterId = (int)ev["master"];
				others.Clear();
				foreach (JObject p in (JArray)ev["players"])
				{
					if ((int)p["id"] != localPlayer.ID) AddPlayer(p);
				}
				state = PeerState.Joined;
				if ((bool)ev["created"]) Callback("OnCreatedRoom");
				Callback("OnJoinedRoom");
				break;
			}
			case "failed":
			{
				state = PeerState.JoinedLobby;
				var codeAndMsg = new object[] { (int)ev["code"], (string)ev["msg"] };
				string op = (string)ev["op"];
				Callback(op == "create" ? "OnPhotonCreateRoomFailed" : op == "join" ? "OnPhotonJoinRoomFailed" : "OnPhotonRandomJoinFailed", (object)codeAndMsg);
				break;
			}
			case "left":
				LeftRoom();
				Callback("OnLeftRoom");
				break;
			case "playerJoined":
				if (room != null) Callback("OnPhotonPlayerConnected", AddPlayer((JObject)ev["player"]));
				break;
			case "playerLeft":
			{
				PhotonPlayer p;
				if (room != null && others.TryGetValue((int)ev["id"], out p))
				{
					others.Remove(p.ID);
					Callback("OnPhotonPlayerDisconnected", p);
				}
				break;
			}
			case "master":
				if (room != null)
				{
					masterId = (int)ev["id"];
					Callback("OnMasterClientSwitched", Player(masterId));
				}
				break;
			case "props":
			{
				PhotonPlayer p = Player((int)ev["id"]);
				if (p != null && !p.isLocal) p.Merge(DecTable(ev["props"]));
				break;
			}
			case "rpc":
				if (room != null && !Deliver(ev)) waitingRpcs.Add(new KeyValuePair<JObject, int>(ev, frame + RpcWaitFrames));
				break;
			case "connectFailed":
				Reset();
				Callback("OnFailedToConnectToPhoton");
				break;
			case "disconnected":
				Reset();
				Callback("OnDisconnectedFromPhoton");
				break;
		}
	}

	static PhotonPlayer AddPlayer(JObject p)
	{
		var player = new PhotonPlayer((int)p["id"], (string)p["name"], false);
		player.Merge(DecTable(p["props"]));
		others[player.ID] = player;
		return player;
	}

	static PhotonPlayer Player(int id)
	{
		PhotonPlayer p;
		if (id == localPlayer.ID) return localPlayer;
		return others.TryGetValue(id, out p) ? p : null;
	}

	static void LeftRoom()
	{
		room = null;
		others.Clear();
		waitingRpcs.Clear();
		localPlayer.ID = -1;
		masterId = 0;
	}

	static void Reset()
	{
		LeftRoom();
		state = PeerState.Disconnected;
		session = null;
		outbox.Clear();
	}

	// The driver goes only with the whole game (the engine's reset): the relay sees this player leave, and the next
	// game starts from a new client.
	internal static void Shutdown()
	{
		LeaveOnExit();
		Reset();
		inflight = null;
		inbox.Clear();
		driver = null;
	}

	static void LeaveOnExit()
	{
		if (session == null) return;
		try
		{
			var body = new JObject { ["session"] = session, ["ops"] = new JArray(new JObject { ["op"] = "disconnect" }) };
			http.PostAsync(url, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Wait(1000);
		}
		catch (Exception) { }
	}

	// ---- callbacks and RPCs ----

	static void Callback(string method, params object[] args)
	{
		IEnumerable<GameObject> targets = PhotonNetwork.SendMonoMessageTargets != null
			? PhotonNetwork.SendMonoMessageTargets.ToList()
			: Engine.AllGameObjects().ToList();
		foreach (var go in targets)
		{
			if (go == null || !go.activeInHierarchy) continue;
			foreach (var mb in go.GetComponents<MonoBehaviour>())
			{
				if (mb == null) continue;
				MethodInfo m = FindMethod(mb.GetType(), method, args.Length, false) ?? FindMethod(mb.GetType(), method, 0, false);
				if (m != null) Invoke(mb, m, m.GetParameters().Length == 0 ? new object[0] : args);
			}
		}
	}

	static bool Deliver(JObject ev)
	{
		string method = (string)ev["method"], path = (string)ev["view"];
		PhotonView.live.RemoveAll(v => v == null);
		MonoBehaviour target = null;
		MethodInfo m = null;
		// Unlike PUN, which delivers an RPC only to the view with the sent view ID, this tries the
		// view whose Path matches first. Failing that, it takes any live view whose object or one
		// of its parents has an [RPC] method of that name.
		foreach (var view in PhotonView.live.OrderBy(v => v.Path == path ? 0 : 1))
		{
			for (Transform t = view.transform; t != null && m == null; t = t.parent)
			{
				foreach (var mb in t.gameObject.GetComponents<MonoBehaviour>())
				{
					if (mb != null && (m = FindMethod(mb.GetType(), method, -1, true)) != null) { target = mb; break; }
				}
			}
			if (m != null) break;
		}
		if (m == null) return false;
		var args = ((object[])Dec(ev["args"])).ToList();
		var ps = m.GetParameters();
		if (ps.Length == args.Count + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
			args.Add(new PhotonMessageInfo { sender = Player((int)ev["from"]) });
		for (int i = 0; i < ps.Length && i < args.Count; i++) args[i] = Fit(args[i], ps[i].ParameterType);
		Invoke(target, m, args.ToArray());
		return true;
	}

	static void DeliverWaitingRpcs()
	{
		for (int i = 0; i < waitingRpcs.Count; i++)
		{
			var w = waitingRpcs[i];
			if (Deliver(w.Key) || frame > w.Value)
			{
				if (frame > w.Value) Debug.LogWarning("Photon: no view has RPC " + w.Key["method"] + "; dropped");
				waitingRpcs.RemoveAt(i--);
			}
		}
	}

	// An instance method by name on the type or its bases; argCount -1 takes any, rpc asks for [RPC].
	static MethodInfo FindMethod(Type type, string name, int argCount, bool rpc)
	{
		const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
		{
			foreach (var m in t.GetMethods(flags))
			{
				if (m.Name == name && (argCount < 0 || m.GetParameters().Length == argCount) && (!rpc || m.IsDefined(typeof(RPC), false)))
					return m;
			}
		}
		return null;
	}

	static void Invoke(MonoBehaviour target, MethodInfo m, object[] args)
	{
		try { m.Invoke(target, args); }
		catch (TargetInvocationException e) { Debug.LogError(m.Name + ": " + e.InnerException); }
		catch (ArgumentException e) { Debug.LogError(m.Name + ": wrong arguments: " + e.Message); }
	}

	static object Fit(object value, Type type)
	{
		if (value == null || type.IsInstanceOfType(value)) return value;
		if (type == typeof(Vector2) && value is Vector3) return (Vector2)(Vector3)value;
		if (type == typeof(Vector3) && value is Vector2) return (Vector3)(Vector2)value;
		return value is IConvertible && typeof(IConvertible).IsAssignableFrom(type) ? Convert.ChangeType(value, type) : value;
	}

	// ---- typed JSON values ----

	static readonly Dictionary<string, Type> arrayTypes = new Dictionary<string, Type>
	{
		{ "int[]", typeof(int) }, { "float[]", typeof(float) }, { "string[]", typeof(string) }, { "bool[]", typeof(bool) },
		{ "byte[]", typeof(byte) }, { "long[]", typeof(long) }, { "double[]", typeof(double) },
	};

	internal static JToken Enc(object v)
	{
		if (v == null) return JValue.CreateNull();
		if (v is string || v is bool || v is int) return new JValue(v);
		if (v is float) return Tag("f", (double)(float)v);
		if (v is double) return Tag("d", (double)v);
		if (v is long) return Tag("l", (long)v);
		if (v is byte) return Tag("b", (byte)v);
		if (v is short) return Tag("s", (short)v);
		if (v is Vector2) { var a = (Vector2)v; return Tag("v2", new JArray(a.x, a.y)); }
		if (v is Vector3) { var a = (Vector3)v; return Tag("v3", new JArray(a.x, a.y, a.z)); }
		if (v is Hashtable) return Tag("h", new JArray(((Hashtable)v).Select(kv => new JArray(Enc(kv.Key), Enc(kv.Value)))));
		if (v is object[]) return new JArray(((object[])v).Select(Enc));
		var arr = v as Array;
		string name = arr == null ? null : arrayTypes.Keys.FirstOrDefault(k => arrayTypes[k] == arr.GetType().GetElementType());
		if (name != null) return Tag(name, new JArray(arr.Cast<object>().Select(Enc)));
		throw new ArgumentException("Photon can't send a " + v.GetType().Name);
	}

	static JObject Tag(string t, JToken v) { return new JObject { ["t"] = t, ["v"] = v }; }

	internal static object Dec(JToken j)
	{
		if (j == null) return null;
		switch (j.Type)
		{
			case JTokenType.Null: return null;
			case JTokenType.String: return (string)j;
			case JTokenType.Boolean: return (bool)j;
			case JTokenType.Integer: return (long)j >= int.MinValue && (long)j <= int.MaxValue ? (object)(int)j : (long)j;
			case JTokenType.Float: return (double)j;
			case JTokenType.Array: return j.Select(Dec).ToArray();
		}
		string t = (string)j["t"];
		JToken v = j["v"];
		switch (t)
		{
			case "f": return (float)(double)v;
			case "d": return (double)v;
			case "l": return (long)v;
			case "b": return (byte)v;
			case "s": return (short)v;
			case "v2": return new Vector2((float)v[0], (float)v[1]);
			case "v3": return new Vector3((float)v[0], (float)v[1], (float)v[2]);
			case "h": return DecTable(j);
		}
		Type e;
		if (t != null && arrayTypes.TryGetValue(t, out e))
		{
			var arr = Array.CreateInstance(e, v.Count());
			int i = 0;
			foreach (var x in v) arr.SetValue(Fit(Dec(x), e), i++);
			return arr;
		}
		throw new ArgumentException("Photon: unknown value " + j);
	}

	internal static Hashtable DecTable(JToken j)
	{
		var h = new Hashtable();
		if (j != null && j.Type == JTokenType.Object)
		{
			foreach (JArray kv in (JArray)j["v"]) h[Dec(kv[0])] = Dec(kv[1]);
		}
		return h;
	}
}

internal class PhotonDriver : MonoBehaviour
{
	void Update()
	{
		PhotonClient.Pump();
	}

	void OnDestroy()
	{
		PhotonClient.Shutdown();
	}
}
