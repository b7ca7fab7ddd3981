using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Relays shots, skill activations, aiming and game state between Photon clients in coop and duel
/// games. Incoming events are queued and applied in FixedUpdate against the local turn number.
/// </summary>
public class CoreGameNetworkController : SolvaraMonoSingleton<CoreGameNetworkController> {
	
	
	
	[SerializeField] PhotonView _photonView;
	
	// Every time the game sync state, the new turn number is written here.
	// This allows the game to know if the current game state is outdated, i.e not synced with master
	int _lastSyncedTurnNum = 0;
	
	
	
	// A list of the active players' release shot RPC 'events'
	// -- Master client add each received RPC to the queue
	// -- Peer client holds them until the game state is synced, then uses them to do the moves
	List<ShotRPC> RPCShotRecvQueue = new List<ShotRPC>(3);
	[System.Serializable]
	class ShotRPC {
		public int TurnIdx;
		public Vector2 DragAngleAndPower;
	}
	
	
	
	// A list of the active players' release activate SS RPC 'events'
	// -- Master client add each received RPC to the queue
	// -- Peer client holds them until the game state is synced, then uses them to do the moves
	List<ActivateSSRPC> RPCActivateSSRecvQueue = new List<ActivateSSRPC>(3);
	[System.Serializable]
	class ActivateSSRPC {
		public int TurnIdx;
		public int UnitIdx;
	}
	
	
	
	// A list of the active players' release game state RPC 'events'
	List<SaveGameState> RPCGameStateRecvQueue = new List<SaveGameState>(3);
	
	
	
	/// <summary>
	/// Starting at -10 makes the first UpdateAngle call always send, since timeSinceLevelLoad is
	/// never negative.
	/// </summary>
	float _lastSentUpdateAngleTime = -10;
	
	
	
	
	
	// -- checks if having sync the current board state
	public bool IsSyncedToCurrentTurn {
		get {
			return _lastSyncedTurnNum == SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;
		}
	}
	
	/// <summary>
	/// Marks the loaded state as synced, so IsSyncedToCurrentTurn is true without waiting for a
	/// received state.
	/// </summary>
	public void UpdateSyncedTurnDueToLoad()
	{
		_lastSyncedTurnNum = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;
	}
	
	
	
	
	
	// -------------------------------------------------------------------------------------
	
	/* RPC for release shots */
	
	
	
	
	// -- a release shot event from the player is sent via here
	public void ReleaseShot(Vector2 dragAngleAndPower) {
		// The sender's turn number travels with the shot so a receiver can drop it once that turn
		// has passed.
		_photonView.RPC("_ReleaseShot", PhotonTargets.Others, new object[] {
			SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber,
			dragAngleAndPower
		});
	}
	
	
	
	
	// -- the callee
	[RPC] void _ReleaseShot(int turnNum, Vector2 dragAngleAndPower) {
		ShotRPC shot = new ShotRPC();
		shot.TurnIdx = turnNum;
		shot.DragAngleAndPower = dragAngleAndPower;
		
		RPCShotRecvQueue.Add(shot);
	}







	// -------------------------------------------------------------------------------------
	
	/* RPC for activate special skill */
	
	
	
	
	// -- an SS activation event from the player is sent via here
	public void ActivateSS(int unitIdx)
	{
		_photonView.RPC("_ActivateSS", PhotonTargets.Others, new object[] {
			SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber,
			unitIdx
		});
	}
	
	
	
	
	
	// -- the callee
	[RPC] void _ActivateSS(int turnNum, int unitIdx)
	{
		ActivateSSRPC rcv = new ActivateSSRPC();
		rcv.TurnIdx = turnNum;
		rcv.UnitIdx = unitIdx;
		RPCActivateSSRecvQueue.Add(rcv);
	}
	








	// -------------------------------------------------------------------------------------
	
	/* RPC for aiming */
	
	
	
	
	// -- an update angle event is sent from the current turn's player by coop duel
	public void UpdateAngle(int unitIdx, float magnitude, float rotation)
	{
		// Sends at most one aim update every 0.2 seconds. Updates in between are dropped, so peers
		// see only the latest sent angle.
		if (Time.timeSinceLevelLoad - _lastSentUpdateAngleTime > 0.2f)
		{
			_lastSentUpdateAngleTime = Time.timeSinceLevelLoad;
			
			_photonView.RPC("_UpdateAngle", PhotonTargets.Others, new object[] {
				unitIdx,
				magnitude,
				rotation
			});
		}
	}
	
	
	
	
	/// <summary>
	/// The ally should update the angle & power of the current player
	/// </summary>
	[RPC] void _UpdateAngle(int unitIdx, float magnitude, float rotation)
	{
		// Updates for a unit that is not the active one are ignored.
		if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnitIdx == unitIdx)
		{
			SolvaraMonoSingleton<CoreGameInputController>.Instance.OnNetworkReceiveArrowDrag(magnitude, rotation);
		}
	}
	
	








	// -------------------------------------------------------------------------------------
	
	/* RPC for game states */
	
	
	
	
	// -- propagate game states from master to all others
	public void SendGameState()
	{
		// Earnings and Setup are nulled only while serializing and are put back afterwards.
		SaveGameState saveClone = SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame;
		
		
		// Unlike a local save, we do not send the entire user's inventory.
		// Earnings and Setup are skipped, they are sent again in Wave Yield (parsable params)
		CoreGameEarnings earnings = saveClone.Earnings.GetValueOrDefault();
		CoreGameSetup setup = saveClone.Setup;
		
		saveClone.Earnings = null;
		saveClone.Setup = null;
		
		
		
		JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
		// TypeNameHandling.Auto embeds type names for polymorphic fields, so the receiver must use
		// the same setting to read them.
		jsonSettings.TypeNameHandling = TypeNameHandling.Auto;
		string json = JsonConvert.SerializeObject(saveClone, Formatting.None, jsonSettings);
		
		
		
		// Return them to saveClone, even though it doesn't matter
		saveClone.Earnings = earnings;
		saveClone.Setup = setup;
		
		// Sent buffered, so clients that join later also receive past states. FixedUpdate drops
		// those older than the current turn.
		_photonView.RPC("_SyncGameState", PhotonTargets.OthersBuffered, new object[] {
			json
		});
	}
	
	
	
	
	// -- the callee
	[RPC] void _SyncGameState(string gameStateJson)
	{
		if (Debug.isDebugBuild) Debug.Log("Receive _SyncGameState:\n" + gameStateJson);
		
		JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
		jsonSettings.TypeNameHandling = TypeNameHandling.Auto;
		// The binder limits which embedded type names get instantiated. A rejected name throws,
		// and the state is then not queued.
		jsonSettings.Binder = new GameStateTypeBinder();
		
		
		SaveGameState gameState = JsonConvert.DeserializeObject<SaveGameState>(gameStateJson, jsonSettings);
		RPCGameStateRecvQueue.Add(gameState);
	}
	
	// -- only resolves embedded type names to types of the game's own assembly
	private class GameStateTypeBinder : System.Runtime.Serialization.SerializationBinder
	{
		/// <summary>
		/// Accepts no assembly name, or the game assembly's short or full name. Anything else, or a
		/// type not found there, throws.
		/// </summary>
		public override System.Type BindToType(string assemblyName, string typeName)
		{
			System.Reflection.Assembly gameAssembly = typeof(SaveGameState).Assembly;
			System.Type type = null;
			if (string.IsNullOrEmpty(assemblyName) || assemblyName == gameAssembly.GetName().Name || assemblyName == gameAssembly.FullName)
				type = gameAssembly.GetType(typeName);
			if (type == null)
				throw new JsonSerializationException("Type not allowed in game state: " + typeName);
			return type;
		}
	}













	// -------------------------------------------------------------------------------------
	
	/* RPC for game over */
	
	
	
	
	// -- notify all clients that the host want to give up on the game
	public void HandleGameOver(bool didNotRevive)
	{
		_photonView.RPC("_HandleGameOver", PhotonTargets.Others, new object[] {
			didNotRevive
		});
	}
	
	
	
	
	// -- the callee
	[RPC] void _HandleGameOver(bool didNotRevive)
	{
		if (didNotRevive)
		{
			// Giving up sends every peer to the leave dialog. Otherwise the team is revived.
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(
				"Game Over",
				"Host has given up on this battle!",
				"Ok",
				null);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleLeaveGameOnClick;
		}
		else
		{
			// HP is refilled after a 0.35 second delay while the end panel animates out.
			ContinuationManager.Add(0.35f, () => {
				SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP = SolvaraMonoSingleton<CoreGameManager>.Instance.Team1MaxHP;
			});
			
			SolvaraMonoSingletonPanel<StageEndPanel>.Instance.AnimateOut(true);
			SolvaraMonoSingleton<UITurnTitleController>.Instance.ShowGameRevive();
		}
	}
	
	
	
	
	
	
	
	
	
	
	protected override void Awake() {
		// Only coop and duel use networking. In other modes the component stays disabled and
		// base.Awake is not run.
		if ((CoreGameManager.Setup.GameMode == GameModeEnum.Coop)
			|| (CoreGameManager.Setup.GameMode == GameModeEnum.Duel))
		{
			enabled = true;
			
			// Registering lets Photon callbacks such as OnDisconnectedFromPhoton reach this
			// object. Any exception here is ignored so Awake continues.
			try { PhotonNetwork.SendMonoMessageTargets.Add(gameObject); }
			catch {}
			
			base.Awake();
		}
		else
		{
			enabled = false;
		}
    }
	
	
	
	
	
	protected override void OnDestroy()
	{
		// Unregisters only when enabled, which is when Awake registered.
		if (enabled)
		{
			try { PhotonNetwork.SendMonoMessageTargets.Remove(gameObject); }
			catch {}
		}
		
		base.OnDestroy();
	}
	
	
	
	


	void FixedUpdate()
	{
		//drop received game states that predate the current turn, until we have the synced state.
		while (RPCGameStateRecvQueue.Count > 0 && RPCGameStateRecvQueue[0].TurnNum < SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber)
		{
			RPCGameStateRecvQueue.RemoveAt(0);
		}
		
		
		// -- tries to sync the peer with the game state of the current turn
		if (RPCGameStateRecvQueue.Count > 0
			&& RPCGameStateRecvQueue[0].TurnNum == SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber
			&& SolvaraMonoSingleton<CoreGameManager>.Instance.IsWaitingForCoOpGameSync)
		{
			SaveGameState saveClone = RPCGameStateRecvQueue[0];
			
			// -- handle data integrity state corruption
			// load the received state if it does not match the local state
			if (!SolvaraMonoSingleton<CoreGameManager>.Instance.CheckDataIntegrityWithSaveGame(saveClone))
			{
				// The master sent this state without Earnings and Setup, so the local ones are
				// filled in before loading it.
				saveClone.Earnings = CoreGameManager.Earnings;
				saveClone.Setup = CoreGameManager.Setup;
				
				SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame = saveClone;
				Debug.LogError("DESYNC! Loading synced state");
				SolvaraMonoSingleton<CoreGameManager>.Instance.LoadSavedGame();
			}
			else
			{
				// The states match, so only the deposits are taken from the master.
				SolvaraMonoSingleton<CoreGameManager>.Instance.LoadDeposits(saveClone.DepositsSaveState);
			}
			//update state
			_lastSyncedTurnNum = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;
			RPCGameStateRecvQueue.RemoveAt(0);
		}
		
		

		// -- Turn switch is automatic when the peer rcv shooting release event
		// -- Also, peer units does not check for game over. Only the master client does,
		//    and it is synced via turn switch event
		if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit != null) {
			// Queued events wait while no unit is active, and each queue handles at most its head
			// item per FixedUpdate. An item for a later turn stays at the head and holds back the
			// rest until the local turn catches up.
			if (RPCActivateSSRecvQueue.Count > 0)
			{
				ActivateSSRPC receivedRPC = RPCActivateSSRecvQueue[0];
				
				// Skill switching is checked in the fixedupdate.
				// great for correcting input errors due to network lag!
				if (receivedRPC.TurnIdx == SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber) {
					SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits[receivedRPC.UnitIdx].ActivateSpecialSkill();
					SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UpdateSkillTurns();
					RPCActivateSSRecvQueue.RemoveAt(0);
				}
				else if (receivedRPC.TurnIdx < SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber) {
					// Events from past turns are discarded.
					RPCActivateSSRecvQueue.RemoveAt(0);
				}
			}
			
			if (RPCShotRecvQueue.Count > 0)
			{
				ShotRPC receivedRPC = RPCShotRecvQueue[0];
				
				// Shooting is checked in the fixedupdate. As mentioned, great for correcting input errors due to network lag!
				if (receivedRPC.TurnIdx == SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber) {
					SolvaraMonoSingleton<CoreGameInputController>.Instance.AttackMovePlayerUnit(
						SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit,
						receivedRPC.DragAngleAndPower,
						false);
					RPCShotRecvQueue.RemoveAt(0);
				}
				else if (receivedRPC.TurnIdx < SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber) {
					RPCShotRecvQueue.RemoveAt(0);
				}
			}
		}
	}





	void OnDisconnectedFromPhoton()
    {
        if (SolvaraMonoSingleton<CoreGameManager>.Instance.IsLeavingGame) return;

        SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(
            "Error",
            "You have been disconnected from the game.",
            "Leave", null);
        // Removing first keeps the handler from being added twice if the dialog is shown again.
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleLeaveGameOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleLeaveGameOnClick;
    }

	
	
	
	private void HandleLeaveGameOnClick()
    {
        // Unsubscribes so the OK button does not trigger LeaveGame again later.
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleLeaveGameOnClick;
        SolvaraMonoSingleton<CoreGameManager>.Instance.LeaveGame();
    }

	
	
	
	
	void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer)
	{
		// Nothing is reported once the stage end panel is showing.
		if (SolvaraMonoSingletonPanel<StageEndPanel>.Instance.IsShowing) return;
		
		//coop end game is figured out by master client's own game
		if (CoreGameManager.Setup.GameMode == GameModeEnum.Duel
			&& (SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP <= 0
				|| SolvaraMonoSingleton<CoreGameManager>.Instance.Team2CurHP <= 0))
		{
			return;
		}
		
		
		
		
		
		ExitGames.Client.Photon.Hashtable props = otherPlayer.customProperties;
		// A missing playerIdx leaves -1, which is handled like the host leaving.
		int teamIdx = -1;
		if (props.ContainsKey("playerIdx"))
			teamIdx = (int)props["playerIdx"];
		
		
		
		
		// Player index 0 is the host, and losing it ends the game for this client.
		if (teamIdx <= 0)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(
				"Error",
				"The host has disconnected from the game.",
				"Leave",
				null);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleLeaveGameOnClick;
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleLeaveGameOnClick;
		}
		else if (PhotonNetwork.playerList.Length <= 1)
		{
			// The fallback label is 1-based, e.g. player index 2 shows as "P3".
			string playerStr = "P" + (teamIdx + 1);
			if (props.ContainsKey("name"))
				playerStr = props["name"] as string;
			
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(
				"Game Over",
				playerStr + " has disconnected from the game.\nYou are the only player left.",
				"Leave",
				null);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleLeaveGameOnClick;
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleLeaveGameOnClick;
		}
		else
		{
			// The leaver's units are handed to player 0.
			for (int i = 0; i < CoreGameManager.Setup.Team1UnitsPlayerIdx.Length; i++)
			{
				if (CoreGameManager.Setup.Team1UnitsPlayerIdx[i] == teamIdx)
				{
					CoreGameManager.Setup.Team1UnitsPlayerIdx[i] = 0;
					SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits[i].UpdateTimeLeftAndPlayerTurnText(true);
				}
			}
			SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UpdatePlayerTag();
			
			
			if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit
				&& SolvaraMonoSingleton<CoreGameManager>.Instance.IsOwnerOfCurActivePlayerUnit)
			{
				SolvaraMonoSingleton<UIUnitHighlightController>.Instance.HighlightUnit(
					SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit);
				// If this client owns the active unit, that unit is highlighted again and may
				// still move.
				SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.HasMadeMoveYet = false;
			}
			
			
			string playerStr = "P" + (teamIdx + 1);
			if (props.ContainsKey("name"))
				playerStr = props["name"] as string;
			
			if (PhotonNetwork.isMasterClient)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(
					"Disconnected",
					playerStr + " has disconnected from the game.\nYou gain control of his/her units",
					"Ok",
					null);
				
				// Only the master shows the takeover dialog and restarts the turn timer.
				SolvaraMonoSingleton<CoreGameManager>.Instance.ResetTurnCountdownTimer();
			}
		}
	}
}
