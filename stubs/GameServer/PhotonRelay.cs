// Stand-in for the Photon cloud's server side (a game's server is not rebuilt): the relay that the Photon client
// stand-in (stubs/Plugins/Photon/PhotonClient.cs) talks to. It keeps sessions, lobbies, rooms, players, properties,
// buffered RPCs and each session's event queue in memory (one lock), so that two Players on this machine meet in a room.
//
// Hook: one PhotonRelay per server; in the HttpListener loop, before the game's own routes:
//     if (photonRelay.TryHandle(ctx)) continue;   // answers POST <GAME_SERVER_URL>/photon/sync, else returns false
// Protocol: POST body {"session": id, "ops": [...]} applied in order; the reply {"events": [...]} drains the
// session's queue (its own results first, then what the others did since its last call). Values are opaque typed
// JSON; only lobby properties are read, by the SQL lobby filter of joinRandom in the one form the game writes
// ("C0 > 100 AND C0 < 200": comparisons < or > of a property with a number, joined by AND).
// A session that makes no call for IdleTimeout is dropped (the others see it leave).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public class PhotonRelay
	{
		class Session
		{
			public string Id, Name = "", Version = "";
			public JArray Props = new JArray();
			public Room Room;
			public int Actor;
			public DateTime LastSeen;
			public readonly List<JObject> Queue = new List<JObject>();
		}

		class Room
		{
			public string Name, Lobby, Version;
			public int LobbyType, MaxPlayers, Master, NextActor = 1;
			public long Seq;
			public bool Open, Visible;
			public JArray Props;
			public string[] LobbyKeys;
			public readonly List<Session> Players = new List<Session>();
			public readonly List<JObject> Buffered = new List<JObject>();
		}

		readonly object gate = new object();
		readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
		readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>(StringComparer.Ordinal);
		long roomSeq;

		public TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

		public bool TryHandle(HttpListenerContext ctx)
		{
			string path = ctx.Request.Url.AbsolutePath;
			if (path.IndexOf("/photon/", StringComparison.Ordinal) < 0) return false;
			string reply;
			try
			{
				using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) reply = Handle(reader.ReadToEnd());
				ctx.Response.StatusCode = 200;
			}
			catch (Exception e)
			{
				reply = new JObject { ["error"] = e.Message }.ToString();
				ctx.Response.StatusCode = 400;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(reply);
			ctx.Response.ContentType = "application/json";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
			return true;
		}

		public string Handle(string body)
		{
			var req = JObject.Parse(body);
			string id = (string)req["session"];
			lock (gate)
			{
				DropIdle();
				Session s;
				sessions.TryGetValue(id, out s);
				var mine = new List<JObject>();
				foreach (JObject op in (JArray)req["ops"] ?? new JArray())
				{
					if ((string)op["op"] == "connect")
					{
						if (s != null) Remove(s);
						s = sessions[id] = new Session { Id = id, Name = (string)op["name"] ?? "", Version = (string)op["version"] ?? "" };
						s.Props = Pairs(op["props"]);
						s.Queue.Add(Ev("joinedLobby"));
					}
					else if (s == null) break;
					else Apply(s, op);
				}
				if (s == null) mine.Add(Ev("disconnected"));  // an unknown (or dropped) session
				else
				{
					s.LastSeen = DateTime.UtcNow;
					mine.AddRange(s.Queue);
					s.Queue.Clear();
				}
				return new JObject { ["events"] = new JArray(mine) }.ToString(Newtonsoft.Json.Formatting.None);
			}
		}

		void Apply(Session s, JObject op)
		{
			switch ((string)op["op"])
			{
				case "name":
					s.Name = (string)op["name"] ?? "";
					break;
				case "create":
				{
					string name = (string)op["room"];
					if (string.IsNullOrEmpty(name)) name = Guid.NewGuid().ToString("N");
					if (s.Room != null || rooms.ContainsKey(name))
					{
						Fail(s, "create", 1, s.Room != null ? "Already in a room" : "A room with that name exists");
						break;
					}
					var room = rooms[name] = new Room
					{
						Name = name, Lobby = (string)op["lobby"] ?? "", LobbyType = (int)op["lobbyType"], Version = s.Version,
						MaxPlayers = (int)op["maxPlayers"], Open = (bool)op["open"], Visible = (bool)op["visible"],
						Props = Pairs(op["props"]), LobbyKeys = op["lobbyProps"].ToObject<string[]>(), Seq = ++roomSeq,
					};
					Enter(s, room, true);
					break;
				}
				case "join":
				{
					Room room;
					rooms.TryGetValue((string)op["room"] ?? "", out room);
					string why = s.Room != null ? "Already in a room" : room == null || room.Version != s.Version ? "No room with that name"
						: !room.Open ? "The room is closed" : Full(room) ? "The room is full" : null;
					if (why != null) Fail(s, "join", 2, why);
					else Enter(s, room, false);
					break;
				}
				case "joinRandom":
				{
					string sql = (string)op["sql"];
					JArray expected = Pairs(op["props"]);
					int maxPlayers = (int)op["maxPlayers"];
					SqlFilter filter = null;
					try
					{
						if (!string.IsNullOrWhiteSpace(sql)) filter = new SqlFilter(sql);
					}
					catch (FormatException e)
					{
						Fail(s, "joinRandom", 3, "Bad SQL filter: " + e.Message);
						break;
					}
					Room found = rooms.Values.Where(r => r.Lobby == ((string)op["lobby"] ?? "") && r.LobbyType == (int)op["lobbyType"]
						&& r.Version == s.Version && r.Open && r.Visible && !Full(r) && (maxPlayers <= 0 || r.MaxPlayers == maxPlayers)
						&& expected.All(e => LobbyProps(r).Any(p => JToken.DeepEquals(p, e)))
						&& (filter == null || filter.Matches(LobbyProps(r))))
						.OrderBy(r => r.Seq).FirstOrDefault();
					if (s.Room != null) Fail(s, "joinRandom", 1, "Already in a room");
					else if (found == null) Fail(s, "joinRandom", 4, "No match found");
					else Enter(s, found, false);
					break;
				}
				case "leave":
					if (s.Room == null) break;
					Leave(s);
					s.Queue.Add(Ev("left"));
					s.Queue.Add(Ev("joinedLobby"));
					break;
				case "setProps":
				{
					int actor = (int)op["actor"];
					Session target = actor == 0 ? s : s.Room == null ? null : s.Room.Players.FirstOrDefault(p => p.Actor == actor);
					if (target == null) break;
					JArray update = Pairs(op["props"]);
					Merge(target.Props, update);
					if (s.Room != null) ToOthers(s, Ev("props", "id", target.Actor, "props", Table(update)));
					break;
				}
				case "setRoom":
					if (s.Room == null) break;
					if (op["open"] != null) s.Room.Open = (bool)op["open"];
					if (op["visible"] != null) s.Room.Visible = (bool)op["visible"];
					break;
				case "rpc":
				{
					if (s.Room == null) break;
					var ev = Ev("rpc", "from", s.Actor, "method", op["method"], "view", op["view"], "args", op["args"]);
					ToOthers(s, ev);
					if ((bool?)op["buffered"] == true) s.Room.Buffered.Add(ev);
					break;
				}
				case "disconnect":
					Remove(s);
					s.Queue.Add(Ev("disconnected"));
					break;
				default:
					throw new ArgumentException("unknown op " + op["op"]);
			}
		}

		void Enter(Session s, Room room, bool created)
		{
			s.Room = room;
			s.Actor = room.NextActor++;
			if (room.Players.Count == 0) room.Master = s.Actor;
			room.Players.Add(s);
			ToOthers(s, Ev("playerJoined", "player", Player(s)));
			s.Queue.Add(Ev("joined", "created", created, "actor", s.Actor, "master", room.Master,
				"room", new JObject { ["name"] = room.Name, ["open"] = room.Open, ["visible"] = room.Visible, ["props"] = Table(room.Props) },
				"players", new JArray(room.Players.Select(Player))));
			foreach (var ev in room.Buffered) s.Queue.Add((JObject)ev.DeepClone());
		}

		void Leave(Session s)
		{
			Room room = s.Room;
			room.Players.Remove(s);
			room.Buffered.RemoveAll(ev => (int)ev["from"] == s.Actor);
			ToOthers(s, Ev("playerLeft", "id", s.Actor));
			if (room.Players.Count == 0) rooms.Remove(room.Name);
			else if (room.Master == s.Actor)
			{
				room.Master = room.Players.Min(p => p.Actor);
				ToOthers(s, Ev("master", "id", room.Master));
			}
			s.Room = null;
			s.Actor = 0;
		}

		void Remove(Session s)
		{
			if (s.Room != null) Leave(s);
			sessions.Remove(s.Id);
		}

		void DropIdle()
		{
			DateTime limit = DateTime.UtcNow - IdleTimeout;
			foreach (var s in sessions.Values.Where(x => x.LastSeen < limit).ToList()) Remove(s);
		}

		// Every other player of s's room.
		static void ToOthers(Session s, JObject ev)
		{
			foreach (var p in s.Room.Players) if (p != s) p.Queue.Add((JObject)ev.DeepClone());
		}

		static void Fail(Session s, string op, int code, string msg)
		{
			s.Queue.Add(Ev("failed", "op", op, "code", code, "msg", msg));
		}

		static bool Full(Room r) { return r.MaxPlayers > 0 && r.Players.Count >= r.MaxPlayers; }

		static JObject Player(Session s)
		{
			return new JObject { ["id"] = s.Actor, ["name"] = s.Name, ["props"] = Table(s.Props) };
		}

		static JObject Ev(string name, params object[] nameValues)
		{
			var o = new JObject { ["ev"] = name };
			for (int i = 0; i + 1 < nameValues.Length; i += 2)
				o[(string)nameValues[i]] = nameValues[i + 1] as JToken ?? JToken.FromObject(nameValues[i + 1]);
			return o;
		}

		// A table travels as {"t":"h","v":[[key, value], ...]}; here it is kept as its list of pairs.
		static JArray Pairs(JToken table) { return table != null && table.Type == JTokenType.Object ? (JArray)table["v"].DeepClone() : new JArray(); }
		static JObject Table(JArray pairs) { return new JObject { ["t"] = "h", ["v"] = pairs.DeepClone() }; }

		// Sets each pair's key; a null value removes the key.
		static void Merge(JArray props, JArray update)
		{
			foreach (JArray kv in update)
			{
				foreach (var old in props.Where(p => JToken.DeepEquals(p[0], kv[0])).ToList()) old.Remove();
				if (kv[1].Type != JTokenType.Null) props.Add(kv.DeepClone());
			}
		}

		static IEnumerable<JToken> LobbyProps(Room r)
		{
			return r.Props.Where(p => p[0].Type == JTokenType.String && r.LobbyKeys.Contains((string)p[0]));
		}

		// Evaluates the game's SQL lobby filter against a room's lobby properties: comparisons of a property with a number
		// by < or >, joined by AND ("C0 > 100 AND C0 < 200").
		class SqlFilter
		{
			static readonly Regex comparison = new Regex(@"^\s*([A-Za-z_]\w*)\s*([<>])\s*(\d+)\s*$");
			readonly List<(string Name, bool Less, double Bound)> terms = new List<(string, bool, double)>();

			// Throws FormatException where the filter doesn't parse.
			public SqlFilter(string sql)
			{
				foreach (string part in Regex.Split(sql, @"\bAND\b", RegexOptions.IgnoreCase))
				{
					var m = comparison.Match(part);
					if (!m.Success) throw new FormatException("can't read '" + part.Trim() + "'");
					terms.Add((m.Groups[1].Value, m.Groups[2].Value == "<", double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)));
				}
			}

			public bool Matches(IEnumerable<JToken> lobbyProps)
			{
				foreach (var t in terms)
				{
					JToken v = lobbyProps.Where(p => (string)p[0] == t.Name).Select(p => p[1]).FirstOrDefault();
					if (v != null && v.Type == JTokenType.Object) v = v["v"];  // a tagged number (float, long, byte ...)
					if (v == null || v.Type != JTokenType.Integer && v.Type != JTokenType.Float) return false;  // a missing property, or not a number
					int c = ((double)v).CompareTo(t.Bound);
					if (t.Less ? c >= 0 : c <= 0) return false;
				}
				return true;
			}
		}
	}
}
