// Plain stand-in for the game's web server and chat server (its PHP endpoints; a game's server is not rebuilt).
// An HttpListener on 127.0.0.1 and a free port; the Player and the tests start it in-process and hand its Url to the
// game through the setting GAME_SERVER_URL. It keeps the accounts in memory and the books of the game (store, look
// up, add, subtract, pick at random); what the client computes (costs, exp, rewards of a battle) comes in the
// request. Its game data is read from GameServerData/*.json beside the assembly (stubs/GameServer/data).
//
// Requests are form posts (or GETs) as the game's services send them: "iv", "user" (the account's id), "build",
// "restarts", and "data" = the parameters as JSON, AES-encrypted (SolvaraAES) with the iv. Replies are JSON
// encrypted with the same iv, or "error: <message>" when the server refuses. The chat replies plain JSON; images,
// asset bundles and the news page are sent as they are. Paths under /photon/ go to the PhotonRelay.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Server
	{
		class Refusal : Exception
		{
			public Refusal(string message) : base(message) { }
		}

		// A reply sent as it is (images, bundles, pages, the chat's plain JSON).
		class Raw
		{
			public byte[] Bytes;
			public string Type;
			public Raw(byte[] bytes, string type) { Bytes = bytes; Type = type; }
			public Raw(string text, string type) : this(Encoding.UTF8.GetBytes(text), type) { }
		}

		class Call
		{
			public string Path, Iv;
			public Dictionary<string, string> Form = new Dictionary<string, string>();
			public JObject Data = new JObject();
			public Account Account;

			public JToken this[string key]
			{
				get
				{
					JToken t = Data[key];
					string v;
					return t != null && t.Type != JTokenType.Null ? t : Form.TryGetValue(key, out v) ? new JValue(v) : null;
				}
			}
			public int Int(string key) { JToken t = this[key]; return t == null ? 0 : t.Value<int>(); }
			public string Str(string key) { JToken t = this[key]; return t == null ? null : t.Value<string>(); }
			public bool Bool(string key) { JToken t = this[key]; return t != null && t.Value<bool>(); }
			public T Get<T>(string key) { JToken t = this[key]; return t == null ? default(T) : t.ToObject<T>(); }
			public Account Acc { get { if (Account == null) throw new Refusal("Unknown account"); return Account; } }
			public UserData User { get { return Acc.User; } }
		}

		public string Url { get; private set; }

		readonly HttpListener listener = new HttpListener();
		readonly PhotonRelay photonRelay = new PhotonRelay();
		readonly object gate = new object();
		readonly Random random = new Random();
		readonly Dictionary<string, Func<Call, object>> routes = new Dictionary<string, Func<Call, object>>();
		JObject units, worlds, language, account, shop, arena;
		internal JObject skills; // the asset bundles (skills and unit art) by file name
		string news;
		JArray unitList;
		long lastId;

		static readonly byte[] BlankImage = Convert.FromBase64String(
			"iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");

		static int Now { get { return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

		public static Server Start()
		{
			while (true)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();

				var server = new Server();
				server.Url = "http://127.0.0.1:" + port;
				server.listener.Prefixes.Add(server.Url + "/");
				try
				{
					server.listener.Start();
				}
				catch (HttpListenerException)
				{
					// Another program took the port between the probe and the start: try another one.
					continue;
				}
				new Thread(server.Loop) { IsBackground = true, Name = "GameServer" }.Start();
				return server;
			}
		}

		public void Stop()
		{
			listener.Close();
		}

		Server()
		{
			LoadData();
			AddGeneralRoutes();
			AddAccountRoutes();
			AddEconomyRoutes();
			AddArenaRoutes();
		}

		void Loop()
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
			}
		}

		void Serve(HttpListenerContext ctx)
		{
			try
			{
				if (photonRelay.TryHandle(ctx)) return;
				object reply;
				string iv = null;
				try
				{
					lock (gate)
					{
						Call call = Read(ctx.Request);
						iv = call.Iv;
						reply = Route(call.Path)(call);
					}
				}
				catch (Refusal r)
				{
					reply = new Raw("error: " + r.Message, "text/plain");
				}
				Write(ctx.Response, 200, reply, iv);
			}
			catch (Exception e)
			{
				try { Write(ctx.Response, e is FileNotFoundException ? 404 : 500, new Raw(e.Message, "text/plain"), null); }
				catch (Exception) { }
			}
		}

		Func<Call, object> Route(string path)
		{
			Func<Call, object> route;
			if (routes.TryGetValue(path, out route)) return route;
			if (path.StartsWith("/bundles/")) return Bundle;
			if (path.StartsWith("/images/")) return c => new Raw(BlankImage, "image/png");
			throw new FileNotFoundException("No such page: " + path);
		}

		Call Read(HttpListenerRequest request)
		{
			var call = new Call { Path = request.Url.AbsolutePath };
			string body;
			using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
			var form = HttpUtility.ParseQueryString(body);
			// A field sent twice (dataLanguage sends "iv" twice) counts once, with its last value, as PHP reads it.
			foreach (string key in form.AllKeys.Where(k => k != null)) call.Form[key] = form.GetValues(key).Last();
			call.Form.TryGetValue("iv", out call.Iv);
			string data, user;
			if (call.Iv != null && call.Form.TryGetValue("data", out data))
			{
				string plain = SolvaraAES.Instance.Decrypt(data, call.Iv);
				if (plain == null) throw new Refusal("Bad request");
				call.Data = JObject.Parse(plain);
			}
			if (call.Form.TryGetValue("user", out user) && user != null) accounts.TryGetValue(user, out call.Account);
			return call;
		}

		static void Write(HttpListenerResponse response, int status, object reply, string iv)
		{
			var raw = reply as Raw;
			if (raw == null)
			{
				string json = JsonConvert.SerializeObject(reply);
				raw = new Raw(iv == null ? json : SolvaraAES.Instance.Encrypt(json, iv), iv == null ? "application/json" : "text/plain");
			}
			response.StatusCode = status;
			response.ContentType = raw.Type;
			response.ContentLength64 = raw.Bytes.Length;
			response.OutputStream.Write(raw.Bytes, 0, raw.Bytes.Length);
			response.Close();
		}

		#region Data

		static string DataPath(string file)
		{
			return Path.Combine(AppContext.BaseDirectory, "GameServerData", file);
		}

		static JObject Load(string file)
		{
			return JObject.Parse(File.ReadAllText(DataPath(file)));
		}

		void LoadData()
		{
			units = Load("units.json");
			worlds = Load("worlds.json");
			skills = Load("skills.json");
			language = Load("language.json");
			account = Load("account.json");
			shop = Load("shop.json");
			arena = Load("arena.json");
			news = File.ReadAllText(DataPath("news.html"));

			// The game reads unit n at index n-1: the units listed are laid over the default one, by id.
			var listed = ((JArray)units["Units"]).Cast<JObject>().ToDictionary(u => (int)u["Id"]);
			unitList = new JArray();
			for (int id = 1; id <= listed.Keys.Max(); id++)
			{
				var unit = (JObject)units["Default"].DeepClone();
				JObject own;
				if (listed.TryGetValue(id, out own)) unit.Merge(own);
				unit["Id"] = id;
				unitList.Add(unit);
			}
		}

		JObject UnitInfo(int unitNum)
		{
			return unitNum >= 1 && unitNum <= unitList.Count ? (JObject)unitList[unitNum - 1] : null;
		}

		T Data<T>(JObject file, string key)
		{
			return file[key].ToObject<T>();
		}

		string NewId()
		{
			return Now.ToString("x8") + (++lastId).ToString("x16");
		}

		// Stored objects are copied, so a reply never shares them with the books.
		static T Copy<T>(T value)
		{
			return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
		}

		#endregion

		#region General data, assets and chat

		void AddGeneralRoutes()
		{
			routes["/generalServerTime.php"] = c => new { Timestamp = Now };
			routes["/dataUnits.php"] = c =>
			{
				int version = (int)units["Version"];
				return new { Timestamp = Now, Version = version, Units = c.Int("dataVersion") == version ? null : unitList };
			};
			routes["/dataWorlds.php"] = c =>
			{
				int version = (int)worlds["Version"];
				if (c.Int("dataVersion") == version) return new { Timestamp = Now, Version = version };
				// The world data lists the stages without their waves; a game's start sends them.
				var list = (JArray)worlds["Worlds"].DeepClone();
				foreach (var stage in list.SelectTokens("$..Stages[*]").Concat(list.SelectTokens("$..StagesD2[*]")).OfType<JObject>())
					stage.Remove("CreepWaves");
				return new { Timestamp = Now, Version = version, Worlds = list };
			};
			routes["/dataGachaHighlights.php"] = c => shop["Highlights"];
			routes["/dataLanguage.php"] = c => language[c.Int("preferredLanguage") == (int)Language.Arabic ? "Arabic" : "English"];
			routes["/dynamicAssetsHashes.php"] = c => skills.Properties().ToDictionary(p => p.Name, p => Crc32(BundleBytes(p.Name)));
			routes["/imageSummonPanelAd.php"] = c => new Raw(BlankImage, "image/png");
			routes["/screenTransitionTip.php"] = c => new Raw(BlankImage, "image/png");
			routes["/news/index.php"] = c => new Raw(news, "text/html");
			routes["/chatGet.php"] = ChatGet;
			routes["/chatSendNGet.php"] = ChatSend;
		}

		byte[] BundleBytes(string name)
		{
			JToken bundle = skills[name];
			if (bundle == null) throw new FileNotFoundException("No bundle " + name);
			return Encoding.UTF8.GetBytes(bundle.ToString(Formatting.None));
		}

		object Bundle(Call c)
		{
			return new Raw(BundleBytes(System.IO.Path.GetFileNameWithoutExtension(c.Path)), "application/octet-stream");
		}

		static uint Crc32(byte[] bytes)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in bytes)
			{
				crc ^= b;
				for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
			}
			return ~crc;
		}

		// The chat keeps the last messages of each channel; a reader gets what came since its last read. Whispers
		// go to the names they list (and back to the sender).
		class ChatLine
		{
			public long Seq;
			public ChatService.ChatMessage Message;
			public string[] To;
		}

		readonly Dictionary<int, List<ChatLine>> channels = new Dictionary<int, List<ChatLine>>();
		readonly Dictionary<string, long> chatReaders = new Dictionary<string, long>();
		long chatSeq;

		object ChatGet(Call c)
		{
			string name = c.Str("userName") ?? "";
			int channel = c.Int("channel");
			List<ChatLine> lines;
			if (!channels.TryGetValue(channel, out lines)) channels[channel] = lines = new List<ChatLine>();

			string reader = name + "#" + channel;
			long seen;
			bool isNew = !chatReaders.TryGetValue(reader, out seen);
			// Readers that come back see what they missed; a new reader sees only what comes next.
			if (isNew) seen = chatSeq;
			foreach (string key in chatReaders.Keys.Where(k => k.StartsWith(name + "#", StringComparison.Ordinal)).ToList())
				chatReaders.Remove(key);
			chatReaders[reader] = chatSeq;

			var msgs = lines.Where(l => l.Seq > seen && (l.To == null || l.To.Contains(name)))
				.Select(l => l.Message).ToList();
			return new Raw(JsonConvert.SerializeObject(new ChatService.ReturnData { Msgs = msgs, IsNewConn = isNew }), "application/json");
		}

		object ChatSend(Call c)
		{
			string name = c.Str("userName") ?? "";
			string msg = c.Str("msg");
			if (string.IsNullOrEmpty(msg)) throw new Refusal("Empty message");
			int channel = c.Int("channel");
			List<ChatLine> lines;
			if (!channels.TryGetValue(channel, out lines)) channels[channel] = lines = new List<ChatLine>();
			var type = (ChatService.ChatMessageTypeEnum)c.Int("chatType");
			string[] to = c.Get<string[]>("whisperList");
			lines.Add(new ChatLine
			{
				Seq = ++chatSeq,
				To = to,
				Message = new ChatService.ChatMessage { Msg = msg, Sender = name, Type = type, MicroTS = (float)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() % 100000000) / 1000f }
			});
			if (lines.Count > 100) lines.RemoveAt(0);
			// The sender's own whisper is shown by the client itself.
			return ChatGet(c);
		}

		#endregion
	}
}
