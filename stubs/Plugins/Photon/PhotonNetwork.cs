// Stand-in for Photon PUN's public API (PhotonNetwork, rooms, lobbies, players, options): a plain stand-in of the
// Photon cloud, relayed through the game's server stand-in (see PhotonClient.cs and stubs/GameServer/PhotonRelay.cs).
// Only the members the game calls. Operations are sent on the next frame; their results and the other players'
// events come back a frame later and are applied, with their callbacks, inside a frame (on the main thread).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public enum ConnectionState { Disconnected, Connecting, Connected, Disconnecting }

// The client's detailed state (the stand-in's own set of steps).
public enum PeerState { Disconnected, Connecting, JoinedLobby, Joining, Joined, Leaving, Disconnecting }

public enum LobbyType { Default, SqlLobby }

public enum MatchmakingMode { FillRoom }

public enum PhotonTargets { Others, OthersBuffered }

[System.AttributeUsage(System.AttributeTargets.Method)]
public class RPC : System.Attribute { }

public class PhotonMessageInfo
{
	public PhotonPlayer sender;
}

public class TypedLobby
{
	public string Name;
	public LobbyType Type;

	public TypedLobby(string name, LobbyType type) { Name = name; Type = type; }
}

public class RoomOptions
{
	public int maxPlayers;
	public bool isOpen = true;
	public bool isVisible = true;
	public Hashtable customRoomProperties;
	public string[] customRoomPropertiesForLobby;
}

public class Room
{
	internal readonly Hashtable props = new Hashtable();
	internal bool isOpen = true, isVisible = true;

	public string name { get; internal set; }
	public Hashtable customProperties { get { return props; } }
	public int playerCount { get { return PhotonNetwork.playerList.Length; } }

	public bool open
	{
		get { return isOpen; }
		set { isOpen = value; PhotonClient.Send("setRoom", "open", value); }
	}

	public bool visible
	{
		get { return isVisible; }
		set { isVisible = value; PhotonClient.Send("setRoom", "visible", value); }
	}
}

public class PhotonPlayer
{
	readonly Hashtable props = new Hashtable();

	public int ID { get; internal set; }
	public string name { get; internal set; }
	public bool isLocal { get; private set; }
	public Hashtable customProperties { get { return props; } }
	public bool isMasterClient { get { return PhotonNetwork.room != null && PhotonClient.masterId == ID; } }

	internal PhotonPlayer(int id, string name, bool isLocal) { ID = id; this.name = name; this.isLocal = isLocal; }

	// Merges the given properties (a null value removes its key) and sends them to the room.
	public void SetCustomProperties(Hashtable propertiesToSet)
	{
		if (propertiesToSet == null) return;
		Merge(propertiesToSet);
		PhotonClient.Send("setProps", "actor", isLocal ? 0 : ID, "props", PhotonClient.Enc(propertiesToSet));
	}

	internal void Merge(Hashtable update)
	{
		foreach (var kv in update.ToList())
		{
			if (kv.Value == null) props.Remove(kv.Key);
			else props[kv.Key] = kv.Value;
		}
	}
}

public class NetworkingPeer
{
	public bool insideLobby { get { return PhotonNetwork.connectionStateDetailed == PeerState.JoinedLobby; } }
}

public static class PhotonNetwork
{
	static readonly NetworkingPeer peer = new NetworkingPeer();
	static string _playerName = string.Empty;

	public static HashSet<GameObject> SendMonoMessageTargets;

	public static NetworkingPeer networkingPeer { get { return peer; } }
	public static PeerState connectionStateDetailed { get { return PhotonClient.state; } }

	public static ConnectionState connectionState
	{
		get
		{
			switch (PhotonClient.state)
			{
				case PeerState.Disconnected: return ConnectionState.Disconnected;
				case PeerState.Connecting: return ConnectionState.Connecting;
				case PeerState.Disconnecting: return ConnectionState.Disconnecting;
				default: return ConnectionState.Connected;
			}
		}
	}

	public static bool connected { get { return PhotonClient.state != PeerState.Disconnected && PhotonClient.state != PeerState.Connecting; } }
	public static bool connectedAndReady { get { return PhotonClient.state == PeerState.JoinedLobby || PhotonClient.state == PeerState.Joined; } }
	public static bool inRoom { get { return PhotonClient.state == PeerState.Joined && PhotonClient.room != null; } }
	public static Room room { get { return PhotonClient.room; } }
	public static PhotonPlayer player { get { return PhotonClient.localPlayer; } }
	public static bool isMasterClient { get { return PhotonClient.localPlayer.isMasterClient; } }

	// The local player and the others in the room, ordered by ID (a new array each call).
	public static PhotonPlayer[] playerList
	{
		get
		{
			var list = new List<PhotonPlayer>(PhotonClient.others.Values);
			if (PhotonClient.room != null) list.Add(PhotonClient.localPlayer);
			list.Sort((a, b) => a.ID.CompareTo(b.ID));
			return list.ToArray();
		}
	}

	public static string playerName
	{
		get { return _playerName; }
		set
		{
			_playerName = value ?? string.Empty;
			PhotonClient.localPlayer.name = _playerName;
			if (PhotonClient.state != PeerState.Disconnected) PhotonClient.Send("name", "name", _playerName);
		}
	}

	// Connects to the relay at GAME_SERVER_URL; the game version keeps different builds apart.
	public static bool ConnectUsingSettings(string gameVersion)
	{
		return PhotonClient.Connect(gameVersion);
	}

	public static void Disconnect()
	{
		if (PhotonClient.state == PeerState.Disconnected || PhotonClient.state == PeerState.Disconnecting) return;
		PhotonClient.state = PeerState.Disconnecting;
		PhotonClient.Send("disconnect");
	}

	public static void SendOutgoingCommands()
	{
		PhotonClient.SendNow();
	}

	public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
	{
		if (!PhotonClient.ReadyFor("CreateRoom")) return false;
		roomOptions = roomOptions ?? new RoomOptions();
		PhotonClient.state = PeerState.Joining;
		PhotonClient.Send("create", "room", roomName, "maxPlayers", roomOptions.maxPlayers, "open", roomOptions.isOpen,
			"visible", roomOptions.isVisible, "props", PhotonClient.Enc(roomOptions.customRoomProperties ?? new Hashtable()),
			"lobbyProps", roomOptions.customRoomPropertiesForLobby ?? new string[0],
			"lobby", typedLobby == null ? "" : typedLobby.Name ?? "", "lobbyType", typedLobby == null ? 0 : (int)typedLobby.Type);
		return true;
	}

	public static bool JoinRoom(string roomName)
	{
		if (!PhotonClient.ReadyFor("JoinRoom")) return false;
		PhotonClient.state = PeerState.Joining;
		PhotonClient.Send("join", "room", roomName);
		return true;
	}

	// Joins the oldest open, visible, not full room of the lobby whose lobby properties pass the SQL filter.
	public static bool JoinRandomRoom(Hashtable expectedCustomRoomProperties, int expectedMaxPlayers, MatchmakingMode matchingType,
		TypedLobby typedLobby, string sqlLobbyFilter)
	{
		if (!PhotonClient.ReadyFor("JoinRandomRoom")) return false;
		PhotonClient.state = PeerState.Joining;
		PhotonClient.Send("joinRandom", "props", PhotonClient.Enc(expectedCustomRoomProperties ?? new Hashtable()),
			"maxPlayers", expectedMaxPlayers, "lobby", typedLobby == null ? "" : typedLobby.Name ?? "",
			"lobbyType", typedLobby == null ? 0 : (int)typedLobby.Type, "sql", sqlLobbyFilter);
		return true;
	}

	public static bool LeaveRoom()
	{
		if (PhotonClient.room == null || PhotonClient.state != PeerState.Joined) return false;
		PhotonClient.state = PeerState.Leaving;
		PhotonClient.Send("leave");
		return true;
	}

	public static void SetPlayerCustomProperties(Hashtable customProperties)
	{
		PhotonClient.localPlayer.SetCustomProperties(customProperties);
	}
}
