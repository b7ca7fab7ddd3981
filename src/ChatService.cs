/*
 * Keeps a rolling chat log for one channel by polling a chat server over HTTP. Start waits until
 * persistent data is initialised, then a coroutine calls Get over and over, waiting while a
 * request is in flight and then about one second of unscaled time between polls. Get and
 * SendAndGet each post a fresh IV plus AES-encrypted JSON and handle the reply the same way: an
 * "error" reply marks the service disconnected and empties the log; otherwise the state and
 * channel are updated, blocked whispers are dropped, and new messages are appended, keeping the
 * newest 100. OnChannelUpdate fires after each handled reply and after InsertMsg, so listeners can
 * redraw. In the MiddleEast region Get, SendAndGet, InsertMsg and the polling coroutine return at
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.Versioning;
using System.Security.Permissions;
using ExitGames.Client.Photon;
using I2.Loc;
using Newtonsoft.Json;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Hashtable = System.Collections.Hashtable;
using Logger = I2.Loc.Logger;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using WWW = UnityEngine.WWW;

public class ChatService : SolvaraMonoSingleton<ChatService> {

	/// <summary>
	/// The numbers are written into requests as chatType and read back from replies, so they must
	/// keep these values.
	/// </summary>
	public enum ChatMessageTypeEnum {
		Channel=1,
		Whisper=2,
		Broadcast=3,
		ServerBroadcast=4,
		System=5,
		UnitBroadcast=6,
	}

	[Serializable]
	public class ChatMessage {
		public string Msg;
		public string Sender;
		public float MicroTS;
		public ChatMessageTypeEnum Type;

	}

	/// <summary>
	/// JSON shape of a server reply; IsNewConn true makes the handler replace the log with a single
	/// "Connected to channel" line.
	/// </summary>
	public class ReturnData {
		public List<ChatMessage> Msgs;
		public bool IsNewConn;
	}

	public enum ConnectionStateEnum {
		JustConnected,
		Connected,
		Disconnected,
	}


	public Action OnChannelUpdate;
	/// <summary>
	/// Set true by Get and false once a reply is handled; the poll loop waits on it, so at most one
	/// poll is outstanding.
	/// </summary>
	bool _isGetting = false;

	ConnectionStateEnum _conState = ConnectionStateEnum.Disconnected;
	public ConnectionStateEnum ConnectionState {
		get{ return _conState; }
	}

	/// <summary>
	/// Stays -1 until the first handled reply, which is why UnitBroadcast refuses to send before
	/// then.
	/// </summary>
	int _curChannel = -1;
	public int Channel {
		get { return _curChannel; }
	}

	int _maxMsgStored = 100;
	List<ChatMessage> _messages = new List<ChatMessage>(100);
	public List<ChatMessage> Messages {
		get { return _messages; }
	}

	/// <summary>
	/// Counts messages trimmed from the front, so HeadMsgIdx plus a list index gives a stable
	/// position across trims. Get resets it to 0 on an error reply.
	/// </summary>
	public int HeadMsgIdx {
		get;
		set;
	}

	/// <summary>
	/// Seconds of unscaled time between polls, so a paused or slowed timeScale does not slow chat.
	/// </summary>
	float _waitTime = 1f;

	/// <summary>
	/// Unity runs an IEnumerator Start as a coroutine; it waits frame by frame because the polling
	/// reads User and UserPref.
	/// </summary>
	IEnumerator Start() {
		while (!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised) {
			yield return null;
		}

		StartCoroutine(ConstantGetCoroutine());
	}

	IEnumerator ConstantGetCoroutine() {
		if (GameGlobals.Region == ReleaseRegion.MiddleEast) {
			yield break;
		}

		float t = 0f;

		int channel = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.LastChatChannel;
		// The channel joined before is kept; a channel of 0 or below means none has been joined
		// yet, so a random one is picked. The
		// int overload of Random.Range excludes the upper bound, hence the +1, giving 1 to
		// MaxChatChannel inclusive.
		if (_curChannel <= 0 && channel <= 0) {
			channel = Random.Range( 1, SolvaraMonoSingleton<PersistentDataController>.Instance.User.MaxChatChannel + 1 );;
		}
		else {
			channel = _curChannel > 0 ? _curChannel : channel;
		}
		Get(channel);
		while (_isGetting) {
			yield return new WaitForSeconds(1f);
		}

		while (true) {
			// Clamp keeps the poll on a valid channel, e.g. a _curChannel still at -1 after a
			// failed first reply becomes 1.
			Get( Mathf.Clamp(_curChannel, 1, SolvaraMonoSingleton<PersistentDataController>.Instance.User.MaxChatChannel) );
			while (_isGetting) {
				yield return new WaitForSeconds(1f);
			}

			t = 0f;
			// Counting unscaledDeltaTime each frame gives the ~1 second gap between the end of one
			// poll and the next request.
			while (t < _waitTime) {
				t += Time.unscaledDeltaTime;
				yield return null;
			}
		}

	}

	public void UnitBroadcast(UserUnitData userUnitData, UserUnitChatBroadcastType type) {
		// JustConnected counts as connected here; only Disconnected or no channel yet blocks the
		// broadcast.
		if (_conState == ConnectionStateEnum.Disconnected || _curChannel < 0) {
			return;
		}
		var data = new UserUnitChatBroadcast();
		data.Type = type;
		data.UserName = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name;
		data.UserUnit = userUnitData;

		// The serialized object travels as the message text; on receipt its escaped quotes are
		// turned back into plain quotes.
		SendAndGet( Newtonsoft.Json.JsonConvert.SerializeObject(data), _curChannel, ChatMessageTypeEnum.UnitBroadcast );
	}

	public void Get(int channel) {
		if (GameGlobals.Region == ReleaseRegion.MiddleEast) {
			return;
		}
		_isGetting = true;

		WWWForm wwwForm = new WWWForm();
		// A new IV is made for every request and posted in clear next to the data encrypted with
		// it.
		string iv = SolvaraAES.Instance.GenerateEncryptionVectorString();
		wwwForm.AddField("iv", iv);

		Hashtable htb = new Hashtable(2);
		htb["user"] = SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId;
		htb["userName"] = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name;
		htb["channel"] = channel;

		string dataStr = Newtonsoft.Json.JsonConvert.SerializeObject(htb);
		string encryptedData = SolvaraAES.Instance.Encrypt(dataStr, iv);
		wwwForm.AddField("data", encryptedData);

		string chatServerNGetUrl = GameGlobals.ChatServerAddr + "/chatGet.php";
		WWWUtility.RepeatIfUnsucessfulJob(chatServerNGetUrl, wwwForm, (www) => {
			// Returning false on a transport error leaves _isGetting true, so the poll loop keeps
			// waiting.
			if (www.error != null) {
				Debug.LogError("WWW call to [" + www.url + "] resulted in error [" + www.error + "]!");
				return false;
			}

			// A reply starting with "error" wipes the log and the head index, and clears
			// _isGetting so polling resumes.
			if (www.text.StartsWith("error")) {
				_conState = ConnectionStateEnum.Disconnected;
				_messages.Clear();
				HeadMsgIdx = 0;
				if (Debug.isDebugBuild) {
					Debug.LogError("Call to " + www.url + " failed: " + www.text);
				}
				if (OnChannelUpdate != null) { OnChannelUpdate(); }
				_isGetting = false;
				return true;
			}


			string encryptedMesage = www.text;
			ReturnData returnData = Newtonsoft.Json.JsonConvert.DeserializeObject<ReturnData>(encryptedMesage);
			_conState = returnData.IsNewConn? ConnectionStateEnum.JustConnected : ConnectionStateEnum.Connected;

			// Changing channel or getting a new connection starts the log over; this batch is then
			// appended after the system line.
			if (_curChannel != channel || returnData.IsNewConn) {
				_messages.Clear();
				_messages.Add( new ChatMessage() { Msg="Connected to channel "+channel, Sender="System", Type=ChatMessageTypeEnum.System } );
			}
			_curChannel = channel;

			if (returnData.Msgs != null) {
				for (int i = 0; i < returnData.Msgs.Count; i++) {
					if (returnData.Msgs[i].Type == ChatMessageTypeEnum.UnitBroadcast) {
						returnData.Msgs[i].Msg = returnData.Msgs[i].Msg.Replace("\\\"", "\"");
					}
					else if (returnData.Msgs[i].Type == ChatMessageTypeEnum.Whisper
						&& SolvaraMonoSingleton<PersistentDataController>.Instance.User.ChatBlockDict.ContainsKey(returnData.Msgs[i].Sender) ) {
						// Whispers from senders in ChatBlockDict are removed; i-- makes the loop
						// check the element that shifted into slot i.
						returnData.Msgs.RemoveAt(i);
						i--;

					}

				}

				//this ensures that everything the server sends gets added to the message list
				_messages.AddRange(returnData.Msgs);
				// Example: 95 stored plus 10 new gives 105, so 5 oldest are removed and HeadMsgIdx
				// grows by 5.
				if (_messages.Count > _maxMsgStored) {
					HeadMsgIdx += _messages.Count - _maxMsgStored;
					_messages.RemoveRange(0, _messages.Count-_maxMsgStored);
				}
			}

			_isGetting = false;

			if (OnChannelUpdate != null) { OnChannelUpdate(); }
			return true;
		});
	}

	/// <summary>
	/// Posts a message and receives pending messages in one request; it never sets _isGetting, so
	/// it runs alongside polling.
	/// </summary>
	public void SendAndGet(string msg, int channel, ChatMessageTypeEnum chatType = ChatMessageTypeEnum.Channel, string[] whisperIds = null) {
		if (GameGlobals.Region == ReleaseRegion.MiddleEast) {
			return;
		}
		WWWForm wwwForm = new WWWForm();
		string iv = SolvaraAES.Instance.GenerateEncryptionVectorString();
		wwwForm.AddField("iv", iv);

		Hashtable htb = new Hashtable(3);
		htb["userName"] = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name;
		htb["msg"] = msg;
		// Null for channel messages, in which case no local echo is added below.
		htb["whisperList"] = whisperIds;
		htb["chatType"] = chatType;
		htb["channel"] = channel;

		string dataStr = Newtonsoft.Json.JsonConvert.SerializeObject(htb);
		string encryptedData = SolvaraAES.Instance.Encrypt(dataStr, iv);
		wwwForm.AddField("data", encryptedData);

		string chatServerNGetUrl = GameGlobals.ChatServerAddr + "/chatSendNGet.php";
		WWWUtility.RepeatIfUnsucessfulJob( chatServerNGetUrl, wwwForm, (www)=>{
			if (www.error != null) {
				Debug.LogError("WWW call to [" + www.url + "] resulted in error [" + www.error + "]!");
				return false;
			}

			if (www.text.StartsWith("error")) {
				_conState = ConnectionStateEnum.Disconnected;
				_messages.Clear();
				if (Debug.isDebugBuild) {
					Debug.LogError("Call to " + www.url + " failed: " + www.text);
				}
				if (OnChannelUpdate != null) { OnChannelUpdate(); }
				return true;
			}


			string encryptedMesage = www.text;
			ReturnData returnData = Newtonsoft.Json.JsonConvert.DeserializeObject<ReturnData>(encryptedMesage);
			_conState = returnData.IsNewConn? ConnectionStateEnum.JustConnected : ConnectionStateEnum.Connected;

			if (_curChannel != channel || returnData.IsNewConn ) {
				_messages.Clear();
				_messages.Add( new ChatMessage() { Msg="Connected to channel "+channel, Sender="System", Type=ChatMessageTypeEnum.System } );
			}
			_curChannel = channel;

			if (whisperIds != null) {
                // The sender's own whisper is shown at the top of this batch, labelled with the
                // first recipient only, also when the reply holds no message list.
                if (returnData.Msgs == null) { returnData.Msgs = new List<ChatMessage>(); }
                // whisperIds needs at least one id when it is not null, since only the first is
                // read here.
                returnData.Msgs.Insert(0, new ChatMessage() { Msg = msg, Sender = "To: "+whisperIds[0], Type = ChatMessageTypeEnum.Whisper } );
			}

			if (returnData.Msgs != null) {
				for (int i = 0; i < returnData.Msgs.Count; i++) {
					if (returnData.Msgs[i].Type == ChatMessageTypeEnum.UnitBroadcast) {
						returnData.Msgs[i].Msg = returnData.Msgs[i].Msg.Replace("\\\"", "\"");
					}
					else if (returnData.Msgs[i].Type == ChatMessageTypeEnum.Whisper
						&& SolvaraMonoSingleton<PersistentDataController>.Instance.User.ChatBlockDict.ContainsKey(returnData.Msgs[i].Sender) ) {

						returnData.Msgs.RemoveAt(i);
						i--;
					}

				}

				//this ensures that everything the server sends gets added to the message list
				_messages.AddRange(returnData.Msgs);
				if (_messages.Count > _maxMsgStored) {
					HeadMsgIdx += _messages.Count - _maxMsgStored;
					_messages.RemoveRange(0, _messages.Count-_maxMsgStored);
				}
			}


			_isGetting = false;
			if (OnChannelUpdate != null) { OnChannelUpdate(); }
			return true;
		});

	}

	/// <summary>
	/// Adds a message to the local log only, with no request; the 100-message cap is applied on the
	/// next server reply.
	/// </summary>
	public void InsertMsg(string sender, string msg, ChatMessageTypeEnum chatType= ChatMessageTypeEnum.Channel) {
		if (GameGlobals.Region == ReleaseRegion.MiddleEast) {
			return;
		}
		_messages.Add( new ChatMessage() { Msg=msg, Sender=sender, Type=chatType } );
		if (OnChannelUpdate != null) { OnChannelUpdate(); }
	}

}
