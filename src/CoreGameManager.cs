/*
 * Runs one battle scene from the static Setup: it builds player units, spawns creep waves or an
 * opposing team, and drives every turn from one long coroutine. Start waits for persistent data,
 * then either restores PersistentDataController.SaveGame or creates fresh units and a background,
 * and only then starts ManageWaveAndTurnOrderCoroutine. Each round of that coroutine plays the
 * player team turns, then (in Adventure and Coop) a creep phase or a wave change, then advances
 * the turn counter and the active unit slots. Saved or received state is applied with
 * LoadSavedGame and compared with CheckDataIntegrityWithSaveGame. PlayerDeathCheck routes the end
 * of a battle into HandleVictory or HandleGameOver, and LeaveGame waits on _submitGameComplete
 * before it lets the scene change.
 */
using GA;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// SolvaraMonoSingleton supplies the Instance used throughout, and this class extends its OnDestroy
/// through base.OnDestroy.
/// </summary>
public class CoreGameManager : SolvaraMonoSingleton<CoreGameManager>
{
    /// <summary>
    /// Start reads this once to choose between restoring the saved game and building a fresh one,
    /// and clears it afterwards; LoadSavedGame also sets it true for the length of its own run.
    /// </summary>
    public static bool IsLoadingSavedGame = false;
    /// <summary>
    /// Static so that it is already filled when the scene starts; LoadSavedGame replaces it
    /// wholesale with the setup stored in the save.
    /// </summary>
    public static CoreGameSetup Setup = new CoreGameSetup();
    /// <summary>
    /// Start replaces this with a fresh instance, so totals from an earlier battle do not carry
    /// over; a load then overwrites it again from the save.
    /// </summary>
    public static CoreGameEarnings Earnings = new CoreGameEarnings();

    /// <summary>
    /// Raised after each turn advance at the bottom of the turn loop, and once at the end of
    /// LoadSavedGame.
    /// </summary>
    public System.Action OnTurnChanged;
    /// <summary>
    /// Raised after a new wave has spawned and its opening creep attacks have finished moving.
    /// </summary>
    public System.Action OnWaveChanged;
    /// <summary>
    /// Raised right after a new wave's creeps are spawned and its music chosen, before the
    /// HoldStageStart and HoldBeforeBossMove flags are polled.
    /// </summary>
    public System.Action OnWaveInit;
    /// <summary>
    /// Raised at the start of HandleVictory, after user input has been turned off.
    /// </summary>
    public System.Action OnStageClear;
    /// <summary>
    /// Raised only through ReportCreepDeath; this class never calls it directly.
    /// </summary>
    public System.Action<CreepUnit> OnCreepKilled;
    /// <summary>
    /// Raised by InstantiateCreepUnits only when it is called with gameInProgress set, and given
    /// just the creeps created by that call.
    /// </summary>
    public System.Action<CreepUnit[]> InstantiateCreepWhileGameInProgress;

    [SerializeField]
    private AudioClip _battleBgm;
    [SerializeField]
    private AudioClip _bossBgm;
    [SerializeField]
    private AudioClip _initialiseCreepsSfx;
    [SerializeField]
    private UserUnit _playerUnitTemplatePrefab;
    [SerializeField]
    private CreepUnit _creepUnitTemplatePrefab;
    [SerializeField]
    private ShopPanel _shopPanelPrefab;

    [System.NonSerialized]
    public int PhysicsIgnoreFrame = -1;

    /// <summary>
    /// -1 means no wave has been set up yet; the first pass of the turn loop finds no creeps,
    /// counts the wave as cleared and raises this to 0.
    /// </summary>
    private int _waveNumber = -1;
    /// <summary>
    /// Starts at -1 so the first increment in the turn loop gives turn 0; the HP setters use a
    /// negative value to skip the revive and death animations during setup.
    /// </summary>
    private int _turnNumber = -1;
    private int _team1CurHp;
    private int _team1MaxHp;
    private int _team2CurHp;
    private int _team2MaxHp;
    /// <summary>
    /// Slot index into _team1PlayerUnits of the unit whose turn it is; -1 until the first turn, and
    /// the first advance moves it to the first non-null slot.
    /// </summary>
    private int _team1ActiveUnitIdx = -1;
    private int _team2ActiveUnitIdx = -1;
    /// <summary>
    /// 1 or 2 while a player team is moving, 0 during the creep phase, and -1 before the first
    /// turn, which makes CurActivePlayerUnit null.
    /// </summary>
    private int _activeTeamIdx = -1;
    /// <summary>
    /// Holds one entry per starting slot, with null for empty slots, so index i lines up with
    /// Setup.Team1StartingUnits[i] and with the saved unit state arrays.
    /// </summary>
    private List<UserUnit> _team1PlayerUnits = new List<UserUnit>(5);
    private List<UserUnit> _team2PlayerUnits = new List<UserUnit>(5);
    /// <summary>
    /// Destroyed creeps stay in the list as Unity-null entries, so the slot index keeps matching
    /// saved creep states; most checks use the implicit bool test.
    /// </summary>
    private List<CreepUnit> _creepUnits = new List<CreepUnit>(12);
    private List<DepositEntity> _deposits = new List<DepositEntity>(3);
    private bool _isLeavingGame = false;
    /// <summary>
    /// True unless a result submission is pending; HandleGameOver, HandleVictory and LeaveGame set
    /// it false and their callbacks or HandleSubmitGameComplete set it back.
    /// </summary>
    private bool _submitGameComplete = true;

    /// <summary>
    /// Both editor-view fields are assigned at the end of Start and are not read anywhere in this
    /// class.
    /// </summary>
    private CoreGameSetup _setupForEditorView;
    private CoreGameEarnings _earningsForEditorView;

    /// <summary>
    /// True only while a non-owner in Coop or Duel is waiting for the network controller to reach
    /// the current turn.
    /// </summary>
    private bool _isWaitingForCoOpGameSync = false;
    /// <summary>
    /// Taken once at the start of each team turn and then reused for the timeout check, deposit
    /// spawning and state sending, even if ownership changes during the turn.
    /// </summary>
    private bool _isCurLoopActivePlayerUnitOwner;
    /// <summary>
    /// Realtime timestamp of the start of the current turn; SecsLeftForTurn and the 15-second
    /// timeout in the turn loop both measure from it.
    /// </summary>
    private float _timeSinceTurnStart;
    /// <summary>
    /// Team index of the turn that just ended; ClearDeposits uses it to decide which team's active
    /// unit receives heal deposits.
    /// </summary>
    private int _prevActiveTeamIdx;

    /// <summary>
    /// The turn loop polls HoldStageStart and HoldBeforeBossMove every frame after OnWaveInit, and
    /// HoldStageEndPanel delays PostVictorySequence after a win.
    /// </summary>
    public bool HoldStageStart;
    public bool HoldBeforeBossMove;
    public bool HoldStageEndPanel;

    public int Team1CurHP
    {
        get { return _team1CurHp; }
        // Both checks compare against the old value before clamping, so the revive animation plays
        // only when HP rises from 0, and death plays only when it falls from above 0; neither
        // plays while _turnNumber is still -1 during setup.
        set
        {
            if (_team1CurHp <= 0 && value > 0 && _turnNumber >= 0)
            {
                for (int i = 0; i < _team1PlayerUnits.Count; i++)
                {
                    if (_team1PlayerUnits[i] != null) _team1PlayerUnits[i].AnimateRevive();
                }
            }
            if (value <= 0 && _team1CurHp > 0 && _turnNumber >= 0)
            {
                UIToastController.Instance.BossDeathSlowMotion();

                for (int i = 0; i < _team1PlayerUnits.Count; i++)
                {
                    if (_team1PlayerUnits[i] != null) _team1PlayerUnits[i].AnimateDead();
                }
            }
            // Clamps to the range 0 to max; with a max of 3000, setting 3500 stores 3000 and
            // setting -200 stores 0, which also fires the death branch above if HP was above 0.
            _team1CurHp = Mathf.Clamp(value, 0, _team1MaxHp);
            // Team 1 is shown on the bottom panel when the local player is on team 1; in Duel, a
            // local player on team 2 sees team 1 on the enemy panel instead.
            if (Setup.TeamIdx == 1) CoreGameBtmPanel.Instance.CurHp = _team1CurHp;
            else if (Setup.GameMode == GameModeEnum.Duel) EnemyStatusPanel.Instance.CurHp = _team1CurHp;
        }
    }

    public int Team1MaxHP
    {
        get { return _team1MaxHp; }
        set
        {
            _team1MaxHp = value;
            // Lowering the max clamps the backing field directly, so this path skips the CurHP
            // setter, its animations and its panel update.
            if (_team1CurHp > _team1MaxHp) _team1CurHp = _team1MaxHp;
            if (Setup.TeamIdx == 1) CoreGameBtmPanel.Instance.MaxHp = _team1MaxHp;
            else if (Setup.GameMode == GameModeEnum.Duel) EnemyStatusPanel.Instance.MaxHp = _team1MaxHp;
        }
    }

    public int Team2CurHP
    {
        get { return _team2CurHp; }
        set
        {
            // Unlike team 1, there is no revive branch and no turn-number guard; the death effects
            // run on every assignment whose clamped value is 0.
            _team2CurHp = Mathf.Clamp(value, 0, _team2MaxHp);
            if (Setup.TeamIdx == 1) EnemyStatusPanel.Instance.CurHp = _team2CurHp;
            else if (Setup.GameMode == GameModeEnum.Duel) CoreGameBtmPanel.Instance.CurHp = _team2CurHp;

            if (_team2CurHp <= 0)
            {
                UIToastController.Instance.BossDeathSlowMotion();

                for (int i = 0; i < _team2PlayerUnits.Count; i++)
                {
                    if (_team2PlayerUnits[i] != null) _team2PlayerUnits[i].AnimateDead();
                }
            }
        }
    }

    public int Team2MaxHP
    {
        get { return _team2MaxHp; }
        set
        {
            _team2MaxHp = value;
            if (_team2CurHp > _team2MaxHp) _team2CurHp = _team2MaxHp;
            if (Setup.TeamIdx == 1) EnemyStatusPanel.Instance.MaxHp = _team2MaxHp;
            else if (Setup.GameMode == GameModeEnum.Duel) CoreGameBtmPanel.Instance.MaxHp = _team2MaxHp;
        }
    }

    public int CurActivePlayerUnitIdx
    {
        get
        {
            // Returns -1 during the creep phase and before the first turn, because neither team
            // index then matches.
            if (_activeTeamIdx == 1) return _team1ActiveUnitIdx;
            if (_activeTeamIdx == 2) return _team2ActiveUnitIdx;
            return -1;
        }
    }
    public int CurActivePlayerUnitOwnerIdx
    {
        get
        {
            // Setup.Team1UnitsPlayerIdx and Team2UnitsPlayerIdx map each unit slot to the player
            // index that controls it.
            if (_activeTeamIdx == 1 && _team1ActiveUnitIdx >= 0) return Setup.Team1UnitsPlayerIdx[_team1ActiveUnitIdx];
            if (_activeTeamIdx == 2 && _team2ActiveUnitIdx >= 0) return Setup.Team2UnitsPlayerIdx[_team2ActiveUnitIdx];
            return -1;
        }
    }

    public bool IsOwnerOfCurActivePlayerUnit
    {
        get
        {
            // True only when the local player is on the moving team and also controls the active
            // slot; the turn loop uses it to enable input and choose between sending and waiting
            // for state.
            return Setup.TeamIdx == _activeTeamIdx && Setup.PlayerIdx == CurActivePlayerUnitOwnerIdx;
        }
    }

    public int CurActiveTeamIdx
    {
        get { return _activeTeamIdx; }
    }

    public int ActiveTeam1Idx
    {
        get { return _team1ActiveUnitIdx; }
    }

    public int ActiveTeam2Idx
    {
        get { return _team2ActiveUnitIdx; }
    }

    /// <summary>
    /// The setter stores value - 1, so the next cleared-wave step in the turn loop increments it
    /// into the assigned wave; assigning 3 stores 2, and wave 3 is then set up. Every assignment
    /// also logs a warning.
    /// </summary>
    public int WaveNumber { get { return _waveNumber; } set { _waveNumber = value - 1; Debug.LogWarning("Assigning wave number. This should be only done in editor mode!"); } }

    public int TurnNumber { get { return _turnNumber; } }

    /// <summary>
    /// Returns team 2's list for any index other than 1, including the creep phase (0) and -1.
    /// </summary>
    public List<UserUnit> ActiveTeamPlayerUnits { get { return _activeTeamIdx == 1 ? _team1PlayerUnits : _team2PlayerUnits; } }

    public List<UserUnit> Team1PlayerUnits { get { return _team1PlayerUnits; } }

    public List<UserUnit> Team2PlayerUnits { get { return _team2PlayerUnits; } }

    public List<CreepUnit> CreepUnits { get { return _creepUnits; } }

    public List<DepositEntity> Deposits { get { return _deposits; } }

    public bool IsLeavingGame { get { return _isLeavingGame; } }

    public int SecsLeftForTurn
    {
        // Counts down 15 seconds of realtime from _timeSinceTurnStart; a turn that started at
        // 100.0 gives floor(7.6) = 7 at 107.4, and the value goes negative once the time has
        // passed.
        get { return Mathf.FloorToInt(_timeSinceTurnStart + 15f - Time.realtimeSinceStartup); }
    }

    public UserUnit CurActivePlayerUnit
    {
        get
        {
            // The turn advance skips null slots, so the slot returned here is one that held a unit
            // when the turn began.
            if (_activeTeamIdx == 1 && _team1ActiveUnitIdx >= 0) return _team1PlayerUnits[CurActivePlayerUnitIdx];
            if (_activeTeamIdx == 2 && _team2ActiveUnitIdx >= 0) return _team2PlayerUnits[CurActivePlayerUnitIdx];
            return null;
        }
    }

    public bool SubmitGameComplete { get { return _submitGameComplete; } }

    public bool IsWaitingForCoOpGameSync { get { return _isWaitingForCoOpGameSync; } }

    public int GetOpposingTeamIdx(int teamIdx)
    {
        // Creeps (0) oppose team 1; team 1 opposes team 2 in Arena and Duel and the creeps
        // otherwise; any other index is treated as team 2 and gets team 1.
        if (teamIdx == 0) return 1;
        if (teamIdx == 1) return (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel) ? 2 : 0;
        return 1;
    }

    public UnitEntity[] GetUnitsFromTeam(int teamIdx)
    {
        // Each call returns a new array copy; empty slots stay in the copy as nulls, and any index
        // other than 0 or 1 gives team 2.
        if (teamIdx == 0) return _creepUnits.ToArray();
        if (teamIdx == 1) return _team1PlayerUnits.ToArray();
        return _team2PlayerUnits.ToArray();
    }

    public UnitEntity GetColliderEntityUnit(Collider other)
    {
        // Creeps are checked first and only by body collider; player units match on either body or
        // cast collider.
        UnitEntity retUnitEntity = GetColliderCreepUnit(other);
        if (retUnitEntity == null) retUnitEntity = GetColliderPlayerUnit(other);
        return retUnitEntity;
    }

    public UserUnit GetColliderPlayerUnit(Collider other)
    {
        for (int i = 0; i < _team1PlayerUnits.Count; i++)
        {
            if (_team1PlayerUnits[i] == null) continue;
            // Matches either the unit's physics collider or its separate cast collider.
            if (other == _team1PlayerUnits[i].collider || other == _team1PlayerUnits[i].ColliderCast) return _team1PlayerUnits[i];
        }

        for (int i = 0; i < _team2PlayerUnits.Count; i++)
        {
            if (_team2PlayerUnits[i] == null) continue;
            if (other == _team2PlayerUnits[i].collider || other == _team2PlayerUnits[i].ColliderCast) return _team2PlayerUnits[i];
        }

        return null;
    }

    public CreepUnit GetColliderCreepUnit(Collider other)
    {
        for (int i = 0; i < _creepUnits.Count; i++)
        {
            if (_creepUnits[i] == null) continue;
            // Only the body collider is matched here; creep cast colliders are looked up by
            // GetColliderCastCreepUnit.
            if (other == _creepUnits[i].collider) return _creepUnits[i];
        }

        return null;
    }

    public DepositEntity GetColliderDepositEntity(Collider other)
    {
        for (int i = 0; i < _deposits.Count; i++)
        {
            if (_deposits[i] == null) continue;
            // Deposits is the property over the same _deposits list, so both sides of this test
            // read the same entry.
            if (other == _deposits[i].collider || other == Deposits[i].ColliderCast) return _deposits[i];
        }

        return null;
    }

    public WallEntity GetColliderWallEntity(Collider other)
    {
        return GameField.Instance.GetColliderWallEntity(other);
    }

    public UnitEntity GetColliderCastUnit(Collider other)
    {
        UnitEntity retUnitEntity = GetColliderCastCreepUnit(other);
        if (retUnitEntity == null) retUnitEntity = GetColliderCastPlayerUnit(other);
        return retUnitEntity;
    }

    public CreepUnit GetColliderCastCreepUnit(Collider other)
    {
        for (int i = 0; i < _creepUnits.Count; i++)
        {
            // The implicit bool test also treats destroyed creeps as missing, like the explicit
            // null checks in the other lookups.
            if (_creepUnits[i] && other == _creepUnits[i].ColliderCast) return _creepUnits[i];
        }

        return null;
    }

    public UserUnit GetColliderCastPlayerUnit(Collider other)
    {
        for (int i = 0; i < _team1PlayerUnits.Count; i++)
        {
            if (_team1PlayerUnits[i] == null) continue;
            if (other == _team1PlayerUnits[i].ColliderCast) return _team1PlayerUnits[i];
        }

        for (int i = 0; i < _team2PlayerUnits.Count; i++)
        {
            if (_team2PlayerUnits[i] == null) continue;
            if (other == _team2PlayerUnits[i].ColliderCast) return _team2PlayerUnits[i];
        }

        return null;
    }

    public void ReportCreepDeath(CreepUnit creep)
    {
        if (OnCreepKilled != null) OnCreepKilled(creep);
    }

    public void AddCoins(int coins)
    {
        // The panel receives the running total rather than the added amount; the orb, gem and
        // captured-unit methods below follow the same pattern.
        Earnings.CoinsEarned += coins;
        CoreGameBtmPanel.Instance.CoinsGained = Earnings.CoinsEarned;
    }
    public void AddOrbs(int orbs)
    {
        Earnings.OrbsEarned += orbs;
        CoreGameBtmPanel.Instance.OrbsGained = Earnings.OrbsEarned;
    }
    public void AddGems(int gems)
    {
        Earnings.GemsEarned += gems;
        CoreGameBtmPanel.Instance.GemsGained = Earnings.GemsEarned;
    }
    public void AddCapturedUnit(UserUnitData unit)
    {
        Earnings.AddUnitCaptured(unit);
        CoreGameBtmPanel.Instance.CapturedUnitsCount = Earnings.CapturedUnits.Count;
    }

    public void ResetTurnCountdownTimer()
    {
        // The Coop/Duel 15-second timeout reads the same field, so calling this also restarts that
        // timeout.
        _timeSinceTurnStart = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Sums TotalHp of every non-null unit into the team's shared HP pool; three units with 1200,
    /// 900 and 1500 give a max of 3600. Team indices other than 1 and 2 are ignored, and the
    /// current HP is never raised here.
    /// </summary>
    public void CalculateTeamIdxMaxHp(int teamIdx)
    {
        if (teamIdx == 1)
        {
            int totalHp = 0;
            for (int i = 0; i < _team1PlayerUnits.Count; i++)
            {
                if (_team1PlayerUnits[i] == null) continue;
                totalHp += _team1PlayerUnits[i].TotalHp;
            }
            Team1MaxHP = totalHp;
        }
        else if (teamIdx == 2)
        {
            int totalHp = 0;
            for (int i = 0; i < _team2PlayerUnits.Count; i++)
            {
                if (_team2PlayerUnits[i] == null) continue;
                totalHp += _team2PlayerUnits[i].TotalHp;
            }
            Team2MaxHP = totalHp;
        }
    }

    /// <summary>
    /// Runs as a coroutine so it can wait, one frame at a time, until PersistentDataController
    /// reports it is initialised.
    /// </summary>
    private IEnumerator Start()
    {
        while (!PersistentDataController.Instance.IsInitialised) yield return null;

        Earnings = new CoreGameEarnings();
        // The matching unsubscribe is in OnDestroy.
        UserDataService.Instance.OnSubmitGameResultComplete += HandleSubmitGameComplete;

        if (IsLoadingSavedGame)
        {
            LoadSavedGame();
            IsLoadingSavedGame = false;
        }
        else
        {
            InitialisePlayerUnits();
            if (Setup.GameMode == GameModeEnum.Adventure || Setup.GameMode == GameModeEnum.Coop)
                GameField.Instance.SetBackground(Setup.StageData.InitBgPrefab);
            else
            {
                // The arena family comes from the shared random seed, and the suffix from
                // Random.Range(1, 4), whose integer max is exclusive, so it is 1 to 3; a seed of
                // 10 picks index 10 % 7 = 3, giving "grass1" to "grass3".
                string[] arenas = { "beach", "crystalCave", "darkForest", "grass", "lavaCave", "temple", "waterfall" };
                string map = arenas[Setup.RandomSeed % arenas.Length] + UnityEngine.Random.Range(1, 4);
                GameField.Instance.SetBackground(map);
            }
        }

        GameField.Instance.Initialise();
        CoreGameBtmPanel.Instance.Initialise();
        EnemyStatusPanel.Instance.Initialise();
        CoreGameInputController.Instance.Init();

        // Resets the static per-stage counter kept on DepositEntity before any deposit can spawn.
        DepositEntity.OneStageMostBoostsCollected = 0;

        // Arena and Duel wait for the PvP intro to finish before the turn loop starts.
        if (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel) yield return UITurnTitleController.Instance.ShowPvpStart();
        // The turn loop is started but not awaited, so Start goes on and finishes in the same
        // frame.
        StartCoroutine(ManageWaveAndTurnOrderCoroutine());

        _setupForEditorView = Setup;
        _earningsForEditorView = Earnings;
    }

    protected override void OnDestroy()
    {
        // Unsubscribes only while UserDataService.Reference is set, then lets the singleton base
        // run its own teardown.
        if (UserDataService.Reference)
            UserDataService.Instance.OnSubmitGameResultComplete -= HandleSubmitGameComplete;
        base.OnDestroy();
    }

    private void InitialisePlayerUnits()
    {
        // A generator seeded from Setup.RandomSeed makes the Y positions below repeatable for the
        // same seed.
        UnityRandom rand = new UnityRandom(Setup.RandomSeed);
        int playerUnitsStarted = 0;
        for (int i = 0; i < Setup.Team1StartingUnits.Length; i++)
        {
            if (Setup.Team1StartingUnits[i] != null) playerUnitsStarted++;
        }

        int playerUnitsCreated = 0;
        for (int i = 0; i < Setup.Team1StartingUnits.Length; i++)
        {
            UserUnit unit = null;
            if (Setup.Team1StartingUnits[i] != null)
            {
                unit = Instantiate(_playerUnitTemplatePrefab) as UserUnit;
                unit.transform.parent = GameField.Instance.transform;
                // X spreads the created units evenly across the field: with field width W and 3
                // units, they land at W/4, W/2 and 3W/4. Team 1's Y falls between 50 and 500,
                // below team 2's 600 to 1100.
                unit.transform.localPosition = new Vector3(GameField.FIELD_WIDTH / (playerUnitsStarted + 1) * (playerUnitsCreated + 1), rand.Range(50, 500), LayerGuide.PLAYER_UNITS_Z_POS);
                unit.name = "PlayerUnit " + i;
                playerUnitsCreated++;
            }
            // Empty slots still get a null entry so list indices keep matching the setup and save
            // arrays.
            _team1PlayerUnits.Add(unit);
        }

        // Init runs for every unit of the team before any InitSkillAndStatus call in the next
        // pass.
        for (int i = 0; i < _team1PlayerUnits.Count; i++)
        {
            var userUnitData = Setup.Team1StartingUnits[i];
            if (userUnitData != null)
            {
                var unitData = UnitDataService.Instance.GetLocalGameUnitData(userUnitData.UnitNum);
                _team1PlayerUnits[i].Init(1, i, unitData, userUnitData);
            }
        }

        for (int i = 0; i < _team1PlayerUnits.Count; i++)
        {
            var userUnitData = Setup.Team1StartingUnits[i];
            if (userUnitData != null)
            {
                _team1PlayerUnits[i].InitSkillAndStatus();
            }
        }

        CalculateTeamIdxMaxHp(1);
        // HP starts full; _turnNumber is still -1 here, so the setter plays no revive animation.
        Team1CurHP = Team1MaxHP;

        if (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel)
        {
            playerUnitsStarted = 0;
            for (int i = 0; i < Setup.Team2StartingUnits.Length; i++)
            {
                if (Setup.Team2StartingUnits[i] != null) playerUnitsStarted++;
            }

            playerUnitsCreated = 0;
            for (int i = 0; i < Setup.Team2StartingUnits.Length; i++)
            {
                UserUnit unit = null;
                if (Setup.Team2StartingUnits[i] != null)
                {
                    unit = Instantiate(_playerUnitTemplatePrefab) as UserUnit;
                    unit.transform.parent = GameField.Instance.transform;
                    unit.transform.localPosition = new Vector3(GameField.FIELD_WIDTH / (playerUnitsStarted + 1) * (playerUnitsCreated + 1), rand.Range(600, 1100), LayerGuide.PLAYER_UNITS_Z_POS);
                    unit.name = "OpponentPlayerUnit " + i;
                    playerUnitsCreated++;
                }
                _team2PlayerUnits.Add(unit);
            }

            for (int i = 0; i < _team2PlayerUnits.Count; i++)
            {
                var userUnitData = Setup.Team2StartingUnits[i];
                if (userUnitData != null)
                {
                    var unitData = UnitDataService.Instance.GetLocalGameUnitData(userUnitData.UnitNum);
                    _team2PlayerUnits[i].Init(2, i, unitData, userUnitData);
                }
            }

            for (int i = 0; i < _team2PlayerUnits.Count; i++)
            {
                var userUnitData = Setup.Team2StartingUnits[i];
                if (userUnitData != null)
                {
                    _team2PlayerUnits[i].InitSkillAndStatus();
                }
            }

            // Assigns each unit's skill cooldown to itself, which runs the property setter again
            // for both teams once all units of both teams exist.
            for (int i = 0; i < _team1PlayerUnits.Count; i++)
            {
                if (_team1PlayerUnits[i] == null) continue;
                _team1PlayerUnits[i].SpecialSkillTurnsBeforeUsable = _team1PlayerUnits[i].SpecialSkillTurnsBeforeUsable;
            }
            for (int i = 0; i < _team2PlayerUnits.Count; i++)
            {
                if (_team2PlayerUnits[i] == null) continue;
                _team2PlayerUnits[i].SpecialSkillTurnsBeforeUsable = _team2PlayerUnits[i].SpecialSkillTurnsBeforeUsable;
            }

            CalculateTeamIdxMaxHp(2);
            Team2CurHP = Team2MaxHP;
        }
    }

    private void InitialiseCreepUnits(int waveNumber, bool animateInCreeps = true)
    {
        if (Debug.isDebugBuild) Debug.Log("InitialiseCreepUnits Wave " + waveNumber);

        // Last wave's creeps are destroyed and the list cleared first, so even a failed lookup
        // below leaves an empty board, which IsWaveCleared then reports as cleared.
        for (int i = 0; i < _creepUnits.Count; i++)
            if (_creepUnits[i] != null) Destroy(_creepUnits[i].gameObject);
        _creepUnits.Clear();

        // An index past the stage's last wave logs an error in debug builds and spawns nothing.
        if (waveNumber >= Setup.StageData.CreepWaves.Length)
        {
            if (Debug.isDebugBuild) Debug.LogError("InitialiseCreepUnits array out of bounds");
            return;
        }

        StageCreepWaveData wave = Setup.StageData.CreepWaves[waveNumber];
        if (wave.Creeps == null)
        {
            Debug.LogError("InitialiseCreepUnits wave is empty!");
            return;
        }

        InstantiateCreepUnits(wave.Creeps, animateInCreeps);
    }

    /// <summary>
    /// Appends to _creepUnits rather than replacing it, so it serves both wave setup and mid-battle
    /// spawns. The index passed to Init is the position within creepUnitsData, which starts again
    /// at 0 for each call.
    /// </summary>
    public void InstantiateCreepUnits(CreepUnitData[] creepUnitsData, bool animateInCreeps, bool gameInProgress = false, string spawnText = null)
    {
        CreepUnitData[] wavesCreep = creepUnitsData;

        List<CreepUnit> createdCreeps = new List<CreepUnit>(wavesCreep.Length);

        for (int i = 0; i < wavesCreep.Length; i++)
        {
            CreepUnit unit = Instantiate(_creepUnitTemplatePrefab) as CreepUnit;
            // In the editor the creep's running index in _creepUnits is appended to its name.
            if (Application.isEditor) unit.name += _creepUnits.Count;
            _creepUnits.Add(unit);
            createdCreeps.Add(unit);
            unit.transform.parent = GameField.Instance.transform;
        }
        // Every new creep is positioned and given Init before any of them gets InitSkillAndStatus
        // in the next pass.
        for (int i = 0; i < createdCreeps.Count; i++)
        {
            var creepUnitData = wavesCreep[i];
            var unitData = UnitDataService.Instance.GetLocalGameUnitData(creepUnitData.UnitNum);
            // Bosses use their own Z layer, separate from ordinary creeps.
            createdCreeps[i].transform.localPosition = new Vector3(creepUnitData.X, creepUnitData.Y, creepUnitData.IsBoss ? LayerGuide.BOSS_UNITS_Z_POS : LayerGuide.CREEP_UNITS_Z_POS);
            createdCreeps[i].Init(0, i, unitData, creepUnitData);
        }
        for (int i = 0; i < createdCreeps.Count; i++)
        {
            var creepUnitData = wavesCreep[i];
            if (creepUnitData != null)
            {
                createdCreeps[i].InitSkillAndStatus(animateInCreeps);
            }
        }

        // Only mid-battle spawns raise the event and optionally show a toast over each new creep,
        // coloured by its element.
        if (gameInProgress)
        {
            if (InstantiateCreepWhileGameInProgress != null) InstantiateCreepWhileGameInProgress(createdCreeps.ToArray());

            if (spawnText != null)
            {
                for (int i = 0; i < createdCreeps.Count; i++)
                    UIToastController.Instance.CreateTextToast(createdCreeps[i].transform.position, spawnText, SolvaraColor.ElementColor1[(int)createdCreeps[i].AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int)createdCreeps[i].AssignedUnitData.Elem], .7f);
            }
        }

        createdCreeps.Clear();
    }

    /// <summary>
    /// Loops until this object is destroyed, since the while test uses Unity's implicit bool. Each
    /// pass is one round: player team turns, then in Adventure and Coop either a creep phase or a
    /// wave change, then the turn advance at the bottom.
    /// </summary>
    private IEnumerator ManageWaveAndTurnOrderCoroutine()
    {
        while (this)
        {
            // Skipped on the very first pass, when no unit is active, and in Adventure and Coop
            // whenever the wave is already cleared, so control falls through to set up the next
            // wave.
            if (((Setup.GameMode == GameModeEnum.Adventure || Setup.GameMode == GameModeEnum.Coop) && CurActivePlayerUnit != null
                    && !IsWaveCleared()) ||
                ((Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel) && CurActivePlayerUnit != null))
            {
                // Adventure and Coop run only team 1 (index 1 becomes 2 and the loop exits); Arena
                // and Duel run team 1, then team 2.
                while ((Setup.GameMode == GameModeEnum.Adventure || Setup.GameMode == GameModeEnum.Coop) && _activeTeamIdx <= 1 ||
                        (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel) && _activeTeamIdx <= 2)
                {
                    // Arena and Duel end the coroutine on a death; Adventure and Coop wait until
                    // team 1's HP is raised above 0 elsewhere, then carry on with the same turn.
                    if (PlayerDeathCheck())
                    {
                        if (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel) yield break;
                        while (_team1CurHp <= 0) yield return null;
                    }

                    _isCurLoopActivePlayerUnitOwner = IsOwnerOfCurActivePlayerUnit;
                    // Only the player who controls the active slot gets input.
                    CoreGameInputController.Instance.EnableUserInput = _isCurLoopActivePlayerUnitOwner;

                    // Every unit of both teams gets UpdateStartTurn at each team turn, not only
                    // the moving team, so in PvP each unit receives it twice per round.
                    for (int i = 0; i < _team1PlayerUnits.Count; i++)
                        if (_team1PlayerUnits[i] != null) _team1PlayerUnits[i].UpdateStartTurn();
                    for (int i = 0; i < _team2PlayerUnits.Count; i++)
                        if (_team2PlayerUnits[i] != null) _team2PlayerUnits[i].UpdateStartTurn();

                    CoreGameBtmPanel.Instance.UpdateForNewTurn();
                    if (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel) EnemyStatusPanel.Instance.UpdateForNewTurn();
                    UIUnitHighlightController.Instance.HighlightUnit(CurActivePlayerUnit);

                    if (Setup.GameMode == GameModeEnum.Adventure)
                    {
                        OrganiseDeposits();
                        if (!CoreGameTutorialManager.RunDemoGame)
                        {
                            // Saves only when no save exists or the saved turn differs, so
                            // resuming a saved turn does not rewrite the same turn; tutorial demo
                            // games are never saved.
                            if (PersistentDataController.Instance.SaveGame == null || PersistentDataController.Instance.SaveGame.TurnNum != _turnNumber)
                                CoreGameStateController.Instance.SaveGameState();
                        }
                    }
                    else if (Setup.GameMode == GameModeEnum.Coop || Setup.GameMode == GameModeEnum.Duel)
                    {
                        // In Coop and Duel only the controlling player spawns deposits and sends
                        // state, and every client saves locally; the others wait frame by frame
                        // until the network controller reports it is synced to this turn.
                        if (_isCurLoopActivePlayerUnitOwner) OrganiseDeposits();
                        CoreGameStateController.Instance.SaveGameState();
                        if (_isCurLoopActivePlayerUnitOwner)
                        {
                            CoreGameNetworkController.Instance.SendGameState();
                        }
                        else
                        {
                            while (!CoreGameNetworkController.Instance.IsSyncedToCurrentTurn)
                            {
                                _isWaitingForCoOpGameSync = true;
                                yield return null;
                            }
                            _isWaitingForCoOpGameSync = false;
                        }
                    }
                    else if (Setup.GameMode == GameModeEnum.Arena)
                    {
                        OrganiseDeposits();
                    }

                    if (Setup.TeamIdx == _activeTeamIdx)
                        yield return UITurnTitleController.Instance.ShowNextTurn();
                    else
                        yield return UITurnTitleController.Instance.ShowEnemyTurn();
                    // The turn timer starts only after the turn title has finished, so the title
                    // animation does not count toward the 15 seconds.
                    _timeSinceTurnStart = Time.realtimeSinceStartup;

                    if (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel)
                    {
                        // On the opposing team's turn in PvP, the death check runs again after the
                        // title wait; only Arena hands the turn to the AI controller.
                        if (_activeTeamIdx != Setup.TeamIdx)
                        {
                            if (PlayerDeathCheck()) yield break;
                            if (Setup.GameMode == GameModeEnum.Arena) CoreGameAIController.Instance.ProcessCurPlayerTurn();
                        }
                    }

                    // Lets one frame pass before HaveActiveUnitOnBoard is polled.
                    yield return null;

                    // Stays in this turn while any unit reports IsActive; the body can also end
                    // the turn early, through the timeout or a decided battle.
                    while (HaveActiveUnitOnBoard())
                    {
                        if (Setup.GameMode == GameModeEnum.Coop || Setup.GameMode == GameModeEnum.Duel)
                        {
                            if (_isCurLoopActivePlayerUnitOwner)
                            {
                                // After 15 seconds of realtime, the controlling player's client
                                // forces the turn over and leaves the wait.
                                if (Time.realtimeSinceStartup - _timeSinceTurnStart > 15f)
                                {
                                    CoreGameInputController.Instance.ForceTurnOver();
                                    break;
                                }
                                CurActivePlayerUnit.UpdateTimeLeftAndPlayerTurnText(false);
                            }
                        }
                        // If the battle is already decided (team 1 down, wave cleared, or team 2
                        // down in PvP) before the active unit has moved, input pauses for one
                        // second and the turn ends without a move.
                        if (!CurActivePlayerUnit.HasMadeMoveYet &&
                            (_team1CurHp <= 0
                                || ((Setup.GameMode == GameModeEnum.Adventure || Setup.GameMode == GameModeEnum.Coop) && IsWaveCleared())
                                || ((Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel) && _team2CurHp <= 0)))
                        {
                            CoreGameInputController.Instance.EnableUserInput = false;
                            yield return new WaitForSeconds(1);
                            CoreGameInputController.Instance.EnableUserInput = true;
                            break;
                        }

                        yield return null;
                    }

                    // The loop tests include the active team index, so only the team that just
                    // moved gets UpdateEndTurn.
                    for (int i = 0; i < _team1PlayerUnits.Count && _activeTeamIdx == 1; i++)
                        if (_team1PlayerUnits[i] != null) _team1PlayerUnits[i].UpdateEndTurn();
                    for (int i = 0; i < _team2PlayerUnits.Count && _activeTeamIdx == 2; i++)
                        if (_team2PlayerUnits[i] != null) _team2PlayerUnits[i].UpdateEndTurn();

                    UIUnitHighlightController.Instance.OffHighlight();
                    UIToastController.Instance.ResetForNewTurn();
                    CoreGameBtmPanel.Instance.UpdateEndOfTurn();
                    _prevActiveTeamIdx = _activeTeamIdx;
                    // Moving from team 1 to 2 (and from 2 to 3 in PvP) is what ends the team loop
                    // above.
                    _activeTeamIdx++;
                }
                // 0 marks the creep phase until the turn advance sets team 1 again.
                _activeTeamIdx = 0;

                // In Coop and Duel, every unit's time-left text is updated after the team turns
                // end.
                if (Setup.GameMode == GameModeEnum.Coop || Setup.GameMode == GameModeEnum.Duel)
                {
                    for (int i = 0; i < _team1PlayerUnits.Count; i++)
                        if (_team1PlayerUnits[i]) _team1PlayerUnits[i].UpdateTimeLeftAndPlayerTurnText(false);
                    if (_team2PlayerUnits != null)
                        for (int i = 0; i < _team2PlayerUnits.Count; i++)
                            if (_team2PlayerUnits[i]) _team2PlayerUnits[i].UpdateTimeLeftAndPlayerTurnText(false);
                }

                if (PlayerDeathCheck())
                {
                    if (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel) yield break;
                    while (_team1CurHp <= 0) yield return null;
                }
            }

            if (Setup.GameMode == GameModeEnum.Adventure || Setup.GameMode == GameModeEnum.Coop)
            {
                if (IsWaveCleared())
                {
                    // Clearing the last wave wins the stage: music fades, the win title plays,
                    // HandleVictory runs, a Coop controller sends the final state, and the
                    // coroutine ends.
                    if (_waveNumber == Setup.StageData.CreepWaves.Length - 1)
                    {
                        tk2dUIAudioManager.Instance.FadeBgm(0.3f);
                        yield return UITurnTitleController.Instance.ShowGameWon();
                        HandleVictory();
                        if (_isCurLoopActivePlayerUnitOwner && Setup.GameMode == GameModeEnum.Coop) CoreGameNetworkController.Instance.SendGameState(); 
                        yield break;
                    }
                    // On the first pass this takes -1 to 0, which shows the stage-start title
                    // unless wave 0 contains a boss.
                    _waveNumber++;

                    GameField.Instance.TweenToNewBackground(Setup.StageData.CreepWaves[_waveNumber].BgPrefab);

                    // A wave counts as a boss wave if any of its creeps has IsBoss set.
                    bool isBossWave = false;
                    StageCreepWaveData waveData = Setup.StageData.CreepWaves[_waveNumber];
                    if (waveData.Creeps != null)
                        foreach (CreepUnitData data in waveData.Creeps)
                            if (data.IsBoss) isBossWave = true;
                    if (isBossWave)
                    {
                        UITurnTitleController.Instance.ShowBossWarning();
                        tk2dUIAudioManager.Instance.FadeBgm(.3f);
                    }
                    else if (_waveNumber != 0)
                    {
                        UITurnTitleController.Instance.ShowNextWave();
                    }
                    else
                        UITurnTitleController.Instance.ShowStageStart();

                    // Deposits are cleared before the new wave, and heal deposits are applied to
                    // the last active unit rather than discarded.
                    ClearDeposits();

                    // Waits 70% of the background tween duration so the creeps appear during the
                    // transition.
                    yield return new WaitForSeconds(GameField.BgTweenDuration * 0.7f);

                    // Initialise new wave after the transition animation
                    InitialiseCreepUnits(_waveNumber);
                    tk2dUIAudioManager.Instance.Play(_initialiseCreepsSfx);

                    yield return new WaitForSeconds(2f);

                    // Change BGM after incoming boss/wave tween animation
                    if (isBossWave)
                    {
                        if (tk2dUIAudioManager.Instance.BgmClip != _bossBgm)
                            tk2dUIAudioManager.Instance.PlayBgm(_bossBgm);
                    }
                    else if (tk2dUIAudioManager.Instance.BgmClip != _battleBgm)
                        tk2dUIAudioManager.Instance.PlayBgm(_battleBgm);

                    if (OnWaveInit != null) OnWaveInit();

                    // Polled every frame, so other code can hold the wave start for as long as
                    // either flag stays set.
                    while (HoldStageStart || HoldBeforeBossMove)
                    {
                        yield return null;
                    }

                    yield return null;

                    while (HaveActiveUnitOnBoard())
                        yield return null;

                    // Perform boss skills at the start of level
                    for (int i = 0; i < _creepUnits.Count; i++)
                    {
                        if (!_creepUnits[i]) continue;

                        // Each creep starts its turn, and only those with an attack ready attack
                        // at wave start; every attack is followed by about 0.15 seconds of fixed
                        // steps.
                        _creepUnits[i].UpdateStartTurn();
                        if (_creepUnits[i].HasAtkRdy())
                        {
                            _creepUnits[i].ExecuteCreepAtksIfAny(false, 0);
                            float timer = 0;
                            // Counts fixed steps until the total passes 0.15 seconds; at a fixed
                            // step of 0.02 that is 8 steps, 0.16 seconds.
                            while (timer <= 0.15f)
                            {
                                yield return Utility.WaitForFixedUpdate;
                                timer += Time.fixedDeltaTime;
                            }
                        }
                    }

                    yield return null;

                    // Wait for creep attacks to clear
                    while (HaveActiveUnitOnBoard())
                        yield return null;

                    if (OnWaveChanged != null) OnWaveChanged();
                }
                else
                {
                    // The enemy-turn title starts without waiting, so it plays alongside the creep
                    // attacks and is awaited only after them.
                    Coroutine enemyTurnTitleCoroutine = UITurnTitleController.Instance.ShowEnemyTurn();
                    // check creep attack first
                    // reduceCD, activate if necessary, setup skill if necessary, inflict damage if necessary then wait till all clear
                    bool isAnyCreepAtking = false;
                    // The first pass lowers every live creep's cooldown and refreshes its display;
                    // the flag records whether any ReduceAtkCd call returned true.
                    for (int i = 0; i < _creepUnits.Count; i++)
                    {
                        if (!_creepUnits[i]) continue;

                        _creepUnits[i].UpdateStartTurn();

                        if (_creepUnits[i].ReduceAtkCd())
                            isAnyCreepAtking = true;

                        _creepUnits[i].UpdateAtkCdDisplay();
                    }

                    // Every live creep gets ExecuteCreepAtksIfAny and the same 0.15-second
                    // spacing, whether or not it attacks, so 4 creeps add at least about 0.6
                    // seconds.
                    for (int i = 0; i < _creepUnits.Count; i++)
                    {
                        if (!_creepUnits[i]) continue;

                        // creep do atks 1 by 1
                        _creepUnits[i].ExecuteCreepAtksIfAny(false, 0);
                        float timer = 0;
                        while (timer <= 0.15f)
                        {
                            yield return Utility.WaitForFixedUpdate;
                            timer += Time.fixedDeltaTime;
                        }
                    }

                    // The wait also stops as soon as team 1's HP reaches 0, so PlayerDeathCheck
                    // below can run.
                    if (isAnyCreepAtking)
                    {
                        yield return null; // wait for common update to add to HaveActiveUnitOnBoard bool
                        while (HaveActiveUnitOnBoard() && Team1CurHP > 0) yield return null;
                    }

                    yield return enemyTurnTitleCoroutine;
                    UIToastController.Instance.ResetForNewTurn();

                    for (int i = 0; i < _creepUnits.Count; i++)
                        if (_creepUnits[i] != null) _creepUnits[i].UpdateEndTurn();

                    // If every creep has died during its own phase, continue skips the turn
                    // advance; the next pass then finds the wave cleared and goes straight to wave
                    // setup.
                    bool allNull = true;
                    for (int i = 0; i < _creepUnits.Count; i++)
                        if (_creepUnits[i]) allNull = false;

                    if (allNull) continue;
                }
            }
            else if (tk2dUIAudioManager.Instance.BgmClip != _battleBgm)
                tk2dUIAudioManager.Instance.PlayBgm(_battleBgm);

            // Arena and Duel arrive here straight after their team turns, since they have no creep
            // phase.
            if (PlayerDeathCheck())
            {
                if (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel) yield break;
                while (_team1CurHp <= 0) yield return null;
            }

            // Starts the next round with team 1 and moves each team to its next non-null slot,
            // wrapping at the end. Slots [A, null, C] at index 0 step to 1 (null), then to 2 (C);
            // from -1 the first step lands on slot 0.
            _turnNumber++;
            _activeTeamIdx = 1;
            do
            {
                _team1ActiveUnitIdx++;
                if (_team1ActiveUnitIdx >= _team1PlayerUnits.Count) _team1ActiveUnitIdx -= _team1PlayerUnits.Count;
            } while (_team1PlayerUnits[_team1ActiveUnitIdx] == null);

            // Team 2's slot advances only when that list has entries, which happens only in Arena
            // and Duel.
            if (_team2PlayerUnits.Count > 0)
            {
                do
                {
                    _team2ActiveUnitIdx++;
                    if (_team2ActiveUnitIdx >= _team2PlayerUnits.Count) _team2ActiveUnitIdx -= _team2PlayerUnits.Count;
                } while (_team2PlayerUnits[_team2ActiveUnitIdx] == null);
            }

            if (OnTurnChanged != null) OnTurnChanged();
        }
    }

    private bool PlayerDeathCheck()
    {
        // Team 1 is checked first, and the title shown depends on the local player's team: game
        // over for team 1, a win for team 2. The handler runs when the title's callback fires, not
        // right away.
        if (Team1CurHP <= 0)
        {
            // A Coop client that controlled the last turn sends the final state before the end
            // title.
            if (Setup.GameMode == GameModeEnum.Coop && _isCurLoopActivePlayerUnitOwner) CoreGameNetworkController.Instance.SendGameState();
            if (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel) tk2dUIAudioManager.Instance.FadeBgm(0.3f);
            if (Setup.TeamIdx == 1)
                UITurnTitleController.Instance.ShowGameOver(() => { HandleGameOver(); });
            else
                UITurnTitleController.Instance.ShowGameWon(() => { HandleVictory(); });
            return true;
        }
        if (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel)
        {
            if (Team2CurHP <= 0)
            {
                tk2dUIAudioManager.Instance.FadeBgm(0.3f);
                if (Setup.TeamIdx == 2)
                    UITurnTitleController.Instance.ShowGameOver(() => { HandleGameOver(); });
                else
                    UITurnTitleController.Instance.ShowGameWon(() => { HandleVictory(); });
                return true;
            }
        }
        return false;
    }

    private IEnumerator StartBGMAfterTitleAnimationCoroutine(Coroutine c, AudioClip audioClip)
    {
        yield return c;
        tk2dUIAudioManager.Instance.PlayBgm(audioClip);
    }

    private void OrganiseDeposits()
    {
        // Removes entries for deposits destroyed elsewhere before counting which ones exist.
        _deposits.RemoveAll((DepositEntity obj) => { return obj == null; });

        if (Setup.GameMode == GameModeEnum.Arena || Setup.GameMode == GameModeEnum.Duel)
        {
            // The PvP schedule spawns one of each kind at most: Heal on team 2's turns 0 to 3 and
            // on team 1's turns 1 to 4, Speed from turn 2, Attack from turn 8. On turn 0 only team
            // 2's turn can spawn Heal.
            if ((TurnNumber < 4 && _activeTeamIdx == 2) || (TurnNumber >= 1 && TurnNumber < 5 && _activeTeamIdx == 1))
                SpawnIfNotFoundDeposit("Heal");
            if (TurnNumber >= 2)
                SpawnIfNotFoundDeposit("Speed");
            if (TurnNumber >= 8)
                SpawnIfNotFoundDeposit("Attack");
        }
        else
        {
            StageCreepWaveData waveData = null;
            if (_waveNumber < Setup.StageData.CreepWaves.Length)
                waveData = Setup.StageData.CreepWaves[_waveNumber];
            // No more deposit spawning if dealt 0 damage in last turn
            if (UIToastController.Instance.PlayerLastTurnDmg <= 0) return;
            if (waveData != null && waveData.Deposits != null)
            {
                // Each deposit entry the wave lists that is not already present rolls once per
                // turn; a PercentChance of 25 spawns it when the roll from 0 to 100 is below 25.
                for (int i = 0; i < waveData.Deposits.Length; ++i)
                {
                    // Skip if already exists
                    var skipCheck = false;
                    for (int j = 0; j < _deposits.Count; ++j)
                    {
                        // Deposits are matched by object name, which CreateDeposit sets to the
                        // prefab name.
                        if (_deposits[j].name.Equals(waveData.Deposits[i].PrefabName))
                        {
                            skipCheck = true;
                            break;
                        }
                    }

                    if (skipCheck)
                        continue;

                    var chance = UnityEngine.Random.Range(0f, 100f);
                    if (chance < waveData.Deposits[i].PercentChance)
                    {
                        var randPosition = RandomDepositPosition();
                        CreateDeposit(waveData.Deposits[i].PrefabName, randPosition);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Spawns the named deposit at a random edge position unless one with that name is already
    /// present.
    /// </summary>
    private void SpawnIfNotFoundDeposit(string depositPrefabName)
    {
        bool skipCheck = false;
        for (int i = 0; i < _deposits.Count; i++)
        {
            if (_deposits[i].name.Equals(depositPrefabName))
            {
                skipCheck = true;
                break;
            }
        }
        if (!skipCheck)
        {
            Vector2 spawnPosition = RandomDepositPosition();
            CreateDeposit(depositPrefabName, spawnPosition);
        }
    }

    private Vector2 RandomDepositPosition()
    {
        Vector2 spawnPosition;
        // Picks one of the four field edges with equal chance: x of 50 or 1030 with y from 50 to
        // 1289, or y of 50 or 1290 with x from 50 to 1029, since the integer Range max is
        // exclusive.
        if (UnityEngine.Random.Range(0, 2) == 0)
        {
            if (UnityEngine.Random.Range(0, 2) == 0)
                spawnPosition = new Vector3(50, UnityEngine.Random.Range(50, 1290));
            else spawnPosition = new Vector3(1030, UnityEngine.Random.Range(50, 1290));
        }
        else
        {
            if (UnityEngine.Random.Range(0, 2) == 0)
                spawnPosition = new Vector3(UnityEngine.Random.Range(50, 1030), 50);
            else spawnPosition = new Vector3(UnityEngine.Random.Range(50, 1030), 1290);
        }
        return spawnPosition;
    }

    public void CreateDeposit(string depositName, Vector2 spawnPosition)
    {
        // Loads the template from Resources under "deposits/"; the instance is named after
        // depositName so the name checks above can find it.
        DepositEntity depositTemplate = Resources.Load<DepositEntity>("deposits/" + depositName);
        DepositEntity deposit = Instantiate(depositTemplate) as DepositEntity;
        deposit.name = depositName;
        deposit.transform.parent = GameField.Instance.transform;
        Vector3 position = new Vector3(spawnPosition.x, spawnPosition.y, LayerGuide.DEPOSITS_Z_POS);
        deposit.transform.localPosition = position;
        _deposits.Add(deposit);
        // Initialise runs after the deposit is parented, placed and added to _deposits.
        deposit.Initialise();
    }

    /// <summary>
    /// Heal deposits are activated on the active unit of the team that moved last; every other
    /// deposit gets CleanUp. The list is then emptied in either case.
    /// </summary>
    private void ClearDeposits()
    {
        for (int i = 0; i < _deposits.Count; i++)
        {
            var hd = _deposits[i] as HealDeposit;
            if (hd)
            {
                if (_prevActiveTeamIdx == 1)
                {
                    hd.Activate(_team1PlayerUnits[_team1ActiveUnitIdx]);
                }
                else
                {
                    hd.Activate(_team2PlayerUnits[_team2ActiveUnitIdx]);
                }
            }
            else
            {
                _deposits[i].CleanUp();
            }
        }
        _deposits.Clear();
    }

    /// <summary>
    /// Returns true if any player unit or creep reports IsActive; the turn loop waits on this to
    /// decide when movement and attacks have settled.
    /// </summary>
    public bool HaveActiveUnitOnBoard()
    {
        for (int i = 0; i < _team1PlayerUnits.Count; i++)
            if (_team1PlayerUnits[i] != null && _team1PlayerUnits[i].IsActive) return true;
        for (int i = 0; i < _team2PlayerUnits.Count; i++)
            if (_team2PlayerUnits[i] != null && _team2PlayerUnits[i].IsActive) return true;
        for (int i = 0; i < _creepUnits.Count; i++)
            if (_creepUnits[i] != null && _creepUnits[i].IsActive) return true;
        return false;
    }

    private bool IsWaveCleared()
    {
        // Destroyed creeps fail the implicit bool test, and an empty list counts as cleared.
        for (int i = 0; i < _creepUnits.Count; i++)
            if (_creepUnits[i]) return false;
        return true;
    }

    public void LoadSavedGame()
    {
        IsLoadingSavedGame = true;
        // The ignore frame is set to the next fixed-update frame before any state is restored.
        PhysicsIgnoreFrame = CoreGameFixedUpdateController.Instance.FrameCount + 1;
        if (Debug.isDebugBuild) Debug.Log("Loading saved state");
        SaveGameState savedGame = PersistentDataController.Instance.SaveGame; // savedGame could change from multiplayer updates during load
        Setup = savedGame.Setup;
        Earnings = savedGame.Earnings.Value;
        // The panel is given the restored totals directly, since Earnings was replaced rather than
        // added to.
        CoreGameBtmPanel.Instance.CoinsGained = Earnings.CoinsEarned;
        CoreGameBtmPanel.Instance.OrbsGained = Earnings.OrbsEarned;
        CoreGameBtmPanel.Instance.GemsGained = Earnings.GemsEarned;
        CoreGameBtmPanel.Instance.CapturedUnitsCount = Earnings.CapturedUnits.Count;

        _turnNumber = savedGame.TurnNum;
        _activeTeamIdx = savedGame.ActiveTeamIdx;
        _team1ActiveUnitIdx = savedGame.Team1ActiveUnitIdx;
        _team2ActiveUnitIdx = savedGame.Team2ActiveUnitIdx;
        // Coop and Duel tell the network controller that the synced turn came from a load.
        if (Setup.GameMode == GameModeEnum.Coop || Setup.GameMode == GameModeEnum.Duel) CoreGameNetworkController.Instance.UpdateSyncedTurnDueToLoad();

        if (Setup.GameMode == GameModeEnum.Adventure || Setup.GameMode == GameModeEnum.Coop)
            GameField.Instance.SetBackground(Setup.StageData.CreepWaves[savedGame.WaveNum].BgPrefab);
        // Creeps are rebuilt only when the live wave or creep count differs from the save, so a
        // board that already matches is updated in place; _waveNumber still holds the live value
        // here.
        if (_waveNumber != savedGame.WaveNum || _creepUnits.Count != savedGame.CreepUnitsSaveState.Length)
            InitialiseCreepUnits(savedGame.WaveNum, false);
        // Player units are created here only in Adventure before any wave has been set up.
        if (Setup.GameMode == GameModeEnum.Adventure && _waveNumber < 0) InitialisePlayerUnits();
        // Max HP is set before current HP, so current HP is clamped to the saved max and not to
        // the live one.
        Team1MaxHP = savedGame.Team1MaxHp;
        Team1CurHP = savedGame.Team1CurHp;
        if (Setup.GameMode == GameModeEnum.Duel)
        {
            Team2MaxHP = savedGame.Team2MaxHp;
            Team2CurHP = savedGame.Team2CurHp;
        }
        // Must come before LoadCreepUnitsState, which reads _waveNumber to respawn missing creeps
        // from wave data.
        _waveNumber = savedGame.WaveNum;

        LoadCreepUnitsState(savedGame.CreepUnitsSaveState);
        LoadUserUnitsState(savedGame.Team1PlayerUnitsState, savedGame.Team2PlayerUnitsState);
        LoadDeposits(savedGame.DepositsSaveState);

        bool hasBoss = false;
        for (int i = 0; i < _creepUnits.Count; i++)
            if (_creepUnits[i])
                if (_creepUnits[i].IsBoss) hasBoss = true;

        UIUnitHighlightController.Instance.HighlightUnit(CurActivePlayerUnit);

        // The boss or battle music starts after a 0.6-second delay, and only if it is assigned and
        // not already playing.
        if (hasBoss)
        {
            if (_bossBgm != null && tk2dUIAudioManager.Instance.BgmClip != _bossBgm)
                StartCoroutine(PlayBgmAfterDelay(0.6f, _bossBgm));
        }
        else if (_battleBgm != null && tk2dUIAudioManager.Instance.BgmClip != _battleBgm)
            StartCoroutine(PlayBgmAfterDelay(0.6f, _battleBgm));
        if (OnTurnChanged != null) OnTurnChanged();
        // Increments the resume count on the save object that was read at the start.
        savedGame.ResumeCount++;
        IsLoadingSavedGame = false;
    }

    private IEnumerator PlayBgmAfterDelay(float delay, AudioClip clip)
    {
        yield return new WaitForSeconds(delay);
        tk2dUIAudioManager.Instance.PlayBgm(clip);
    }

    /// <summary>
    /// Restores each non-null unit by slot index: velocity is zeroed before it is moved, statuses
    /// and the skill cooldown are applied, and RefreshFromLoadState runs last. A null array leaves
    /// that team untouched.
    /// </summary>
    private void LoadUserUnitsState(UserUnitSaveState[] team1Units, UserUnitSaveState[] team2Units)
    {
        if (team1Units != null)
            for (int i = 0; i < _team1PlayerUnits.Count; i++)
            {
                UserUnit unit = _team1PlayerUnits[i];
                if (unit == null) continue;

                UserUnitSaveState savedUnit = team1Units[i];
                unit.MovementControl.velocity = Vector3.zero;
                unit.transform.localPosition = savedUnit.Position;

                unit.StatusControl.Statuses = savedUnit.StatusControl.Statuses;
                unit.StatusControl.Parameters = savedUnit.StatusControl.Parameters;

                unit.SpecialSkillTurnsBeforeUsable = savedUnit.SSCd;
                unit.RefreshFromLoadState();
            }
        if (team2Units != null)
            for (int i = 0; i < _team2PlayerUnits.Count; i++)
            {
                UserUnit unit = _team2PlayerUnits[i];
                if (unit == null) continue;

                UserUnitSaveState savedUnit = team2Units[i];
                unit.MovementControl.velocity = Vector3.zero;
                unit.transform.localPosition = savedUnit.Position;

                unit.StatusControl.Statuses = savedUnit.StatusControl.Statuses;
                unit.StatusControl.Parameters = savedUnit.StatusControl.Parameters;
                unit.SpecialSkillTurnsBeforeUsable = savedUnit.SSCd;
                unit.RefreshFromLoadState();
            }
    }

    /// <summary>
    /// Matches each saved slot to the live creep slot: destroys creeps that should be dead,
    /// respawns missing ones from wave data, then applies saved cooldowns, position, statuses and
    /// HP. Saved slots past the live list, creeps spawned mid-battle that the wave data cannot
    /// rebuild, are left out.
    /// </summary>
    private void LoadCreepUnitsState(CreepUnitSaveState[] savedCreepUnits)
    {
        for (int i = 0; savedCreepUnits != null && i < savedCreepUnits.Length && i < _creepUnits.Count; i++)
        {
            if (savedCreepUnits[i] == null && _creepUnits[i] != null) // destroy if alive but should be dead
            {
                Destroy(_creepUnits[i].gameObject);
                _creepUnits[i] = null;
            }
            else if (savedCreepUnits[i] != null && _creepUnits[i] == null) // Spawn if null but should be alive
            {
                CreepUnit unit = Instantiate(_creepUnitTemplatePrefab) as CreepUnit;
                unit.transform.parent = GameField.Instance.transform;
                _creepUnits[i] = unit;
                // Respawned creeps come from the wave data at _waveNumber, which LoadSavedGame
                // sets before calling this.
                StageCreepWaveData wave = Setup.StageData.CreepWaves[_waveNumber];
                CreepUnitData[] wavesCreep = wave.Creeps;
                CreepUnitData unitData = wavesCreep[i];
                UnitData userUnitData = UnitDataService.Instance.GetLocalGameUnitData(unitData.UnitNum);
                _creepUnits[i].transform.localPosition = new Vector3(unitData.X, unitData.Y, unitData.IsBoss ? LayerGuide.BOSS_UNITS_Z_POS : LayerGuide.CREEP_UNITS_Z_POS);
                _creepUnits[i].Init(0, i, userUnitData, unitData);
                _creepUnits[i].InitSkillAndStatus(false);

                CreepUnit creep = _creepUnits[i];
                CreepUnitSaveState savedCreep = savedCreepUnits[i];
                creep.AttackSkillsCooldown = savedCreep.AttackCds;
                creep.transform.localPosition = savedCreep.Position;

                creep.StatusControl.Statuses = savedCreep.StatusControl.Statuses;
                creep.StatusControl.Parameters = savedCreep.StatusControl.Parameters;
                // Statuses are reinitialised only after both the status list and its parameters
                // have been assigned.
                creep.StatusControl.ReInitialiseStatuses();

                // HP is restored after the statuses, and then the cooldown display is refreshed
                // from the restored cooldowns.
                creep.CurHp = savedCreep.CurHp;
                creep.UpdateAtkCdDisplay();
            }
            else if (savedCreepUnits[i] != null && _creepUnits[i] != null) // Did not spawn nor destroy
            {
                CreepUnit creep = _creepUnits[i];
                CreepUnitSaveState savedCreep = savedCreepUnits[i];
                creep.AttackSkillsCooldown = savedCreep.AttackCds;
                creep.transform.localPosition = savedCreep.Position;

                creep.StatusControl.Statuses = savedCreep.StatusControl.Statuses;
                creep.StatusControl.Parameters = savedCreep.StatusControl.Parameters;
                creep.StatusControl.ReInitialiseStatuses();

                creep.CurHp = savedCreep.CurHp;
                creep.UpdateAtkCdDisplay();
            }
        }
    }

    /// <summary>
    /// Matches saved deposits to live ones by index. Extra saved entries are spawned, a live one
    /// with a different name is destroyed and respawned, and a matching one is only moved. With
    /// live [Heal, Speed, Attack] and saved [Heal, Attack], Heal moves, Speed is replaced by
    /// Attack, and the third live deposit is removed.
    /// </summary>
    public void LoadDeposits(DepositsSaveState[] savedDeposits)
    {
        _deposits.RemoveAll(obj => obj == null);

        for (int i = 0; savedDeposits != null && i < savedDeposits.Length; i++)
        {
            bool spawn = false;
            if (i >= _deposits.Count)
            {
                _deposits.Add(null);
                spawn = true;
            }
            else if (_deposits[i] != null && _deposits[i].name != savedDeposits[i].DepositName)
            {
                // Destroy Deposit (Kill)
                GameObject.Destroy(_deposits[i].gameObject);
                spawn = true;
            }
            else // Deposit Normal
            {
                // A deposit that keeps its place is only moved; its remaining duration is not
                // touched.
                _deposits[i].transform.localPosition = savedDeposits[i].Position;
            }

            if (spawn)
            {
                DepositEntity depositTemplate = Resources.Load<DepositEntity>("deposits/" + savedDeposits[i].DepositName);
                DepositEntity deposit = Instantiate(depositTemplate) as DepositEntity;
                deposit.name = savedDeposits[i].DepositName;
                deposit.transform.parent = GameField.Instance.transform;
                deposit.transform.localPosition = savedDeposits[i].Position;
                _deposits[i] = deposit;
                deposit.Initialise();
                // Only spawned deposits get the saved remaining duration, assigned after
                // Initialise.
                deposit.Remaining = savedDeposits[i].RemainingDuration;
            }
        }
        int savedCount = savedDeposits != null ? savedDeposits.Length : 0;
        // RemoveAt at the same index shrinks the list, so this removes every live deposit past the
        // saved count.
        while (savedCount < _deposits.Count)
        {
            if (_deposits[savedCount] != null) GameObject.Destroy(_deposits[savedCount].gameObject);
            _deposits.RemoveAt(savedCount);
        }
    }

    /// <summary>
    /// Compares live state with a save state and returns false at the first mismatch, logging which
    /// part differed in debug builds. It checks team 1 HP, team 2 HP in Duel only, wave, turn,
    /// creeps and then player units.
    /// </summary>
    public bool CheckDataIntegrityWithSaveGame(SaveGameState saveGameState)
    {
        if (Team1CurHP != saveGameState.Team1CurHp)
        {
            if(Debug.isDebugBuild) Debug.LogWarning("Team1 Cur HP State Error: " + Team1CurHP + " vs " + saveGameState.Team1CurHp);
            return false;
        }
        if (Team1MaxHP != saveGameState.Team1MaxHp)
        {
            if (Debug.isDebugBuild) Debug.LogWarning("Team1 Max HP State Error: " + Team1MaxHP + " vs " + saveGameState.Team1MaxHp);
            return false;
        }
        if (Setup.GameMode == GameModeEnum.Duel)
        {
            if (Team2CurHP != saveGameState.Team2CurHp)
            {
                if (Debug.isDebugBuild) Debug.LogWarning("Team2 Cur HP State Error: " + Team2CurHP + " vs " + saveGameState.Team2CurHp);
                return false;
            }
            if (Team2MaxHP != saveGameState.Team2MaxHp)
            {
                if (Debug.isDebugBuild) Debug.LogWarning("Team2 Max HP State Error: " + Team2MaxHP + " vs " + saveGameState.Team2MaxHp);
                return false;
            }
        }
        if (WaveNumber != saveGameState.WaveNum)
        {
            if (Debug.isDebugBuild) Debug.LogWarning("WaveNumber Number State Error");
            return false;
        }
        if (_turnNumber != saveGameState.TurnNum)
        {
            if (Debug.isDebugBuild) Debug.LogWarning("TurnNumber Number State Error");
            return false;
        }
        if (!CheckIfCreepDataCoherent(saveGameState.CreepUnitsSaveState))
        {
            if (Debug.isDebugBuild) Debug.LogWarning("Creep Data State Error");
            return false;
        }
        if (!CheckIfUserUnitsCoherent(saveGameState.Team1PlayerUnitsState, saveGameState.Team2PlayerUnitsState))
        {
            if (Debug.isDebugBuild) Debug.LogWarning("User Unit Data State Error");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Requires the same number of slots, the same dead or alive pattern (Unity's == treats
    /// destroyed creeps as null), equal HP, the same number of attack cooldowns, and equal values
    /// for each of them.
    /// </summary>
    private bool CheckIfCreepDataCoherent(CreepUnitSaveState[] savedCreepUnits)
    {
        if (savedCreepUnits.Length != _creepUnits.Count) return false;
        for (int i = 0; i < savedCreepUnits.Length; i++)
        {
            if (savedCreepUnits[i] == null && _creepUnits[i] == null) continue;
            else if (savedCreepUnits[i] == null && _creepUnits[i] != null || savedCreepUnits[i] != null && _creepUnits[i] == null)
            {
                Debug.LogWarning("Creep Data Null State Error");
                return false;
            }
            else if (_creepUnits[i].CurHp != savedCreepUnits[i].CurHp)
            {
                Debug.LogWarning("Creep Data HP Error {" + _creepUnits[i].name + "}: " + _creepUnits[i].CurHp + " vs " + savedCreepUnits[i].CurHp);
                return false;
            }
            else if (savedCreepUnits[i].AttackCds.Length != _creepUnits[i].NumOfAttackSkills)
            {
                Debug.LogWarning("Creep Data Attack CD Error");
                return false;
            }
            else
            {
                for (int j = 0; j < _creepUnits[i].NumOfAttackSkills; j++)
                {
                    if (_creepUnits[i].AttackSkillsCooldown[j] != savedCreepUnits[i].AttackCds[j]) return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Besides checking, this moves each unit that passes onto its saved position through its
    /// rigidbody, so units before a failing slot have already been moved when it returns false.
    /// </summary>
    private bool CheckIfUserUnitsCoherent(UserUnitSaveState[] team1State, UserUnitSaveState[] team2State)
    {
        if (team1State != null)
        {
            if (team1State.Length != _team1PlayerUnits.Count) return false;
            for (int i = 0; i < team1State.Length; i++)
            {
                if (team1State[i] == null && _team1PlayerUnits[i] == null) continue;
                else if (team1State[i] == null && _team1PlayerUnits[i] != null || team1State[i] != null && _team1PlayerUnits[i] == null)
                {
                    if(Debug.isDebugBuild) Debug.LogWarning("Unit Data Null State Error");
                    return false;
                }
                else if (team1State[i].SSCd != _team1PlayerUnits[i].SpecialSkillTurnsBeforeUsable)
                {
                    if (Debug.isDebugBuild) Debug.LogWarning("Unit Data CD Error");
                    return false;
                }
                else if ((team1State[i].Position - _team1PlayerUnits[i].transform.localPosition).sqrMagnitude > 2 * 2)
                {
                    if (Debug.isDebugBuild) Debug.LogWarning("Unit Data " + i + " Pos Error: " + team1State[i].Position + " vs " + _team1PlayerUnits[i].transform.localPosition);
                    return false;
                }

                _team1PlayerUnits[i].rigidbody.MovePosition(team1State[i].Position);
            }
        }

        if (team2State != null)
        {
            for (int i = 0; i < team2State.Length; i++)
            {
                if (team2State[i] == null && _team2PlayerUnits[i] == null) continue;
                else if (team2State[i] == null && _team2PlayerUnits[i] != null || team2State[i] != null && _team2PlayerUnits[i] == null)
                {
                    if (Debug.isDebugBuild) Debug.LogWarning("Team 2 Unit Data Null State Error");
                    return false;
                }
                else if (team2State[i].SSCd != _team2PlayerUnits[i].SpecialSkillTurnsBeforeUsable)
                {
                    if (Debug.isDebugBuild) Debug.LogWarning("Team 2 Unit Data CD Error");
                    return false;
                }
                else if ((team2State[i].Position - _team2PlayerUnits[i].transform.localPosition).sqrMagnitude > 2 * 2)
                {
                    if (Debug.isDebugBuild) Debug.LogWarning("Team 2 Unit Data " + i + " Pos Error: " + team2State[i].Position + " vs " + _team2PlayerUnits[i].transform.localPosition);
                    return false;
                }

                _team2PlayerUnits[i].rigidbody.MovePosition(team2State[i].Position);
            }
        }
        return true;
    }

    /// <summary>
    /// Adventure and Coop discard the save, persist local data and show the stage end panel; Arena
    /// submits the result with a pending flag and shows the PvP panel; Duel leaves after 1.5
    /// seconds.
    /// </summary>
    private void HandleGameOver()
    {
        if (Setup.GameMode == GameModeEnum.Adventure)
        {
            PersistentDataController.Instance.SaveGame = null;
            PersistentDataController.Instance.SaveLocalData();
            StageEndPanel.Instance.AnimateIn();
            if (GameGlobals.ActivateAnalytics)
            {
                API.Design.NewEvent("Game Over SP:" + Setup.StageId);
                Mixpanel.SendEvent("Game Over SP", new string[] { "StageId" }, new object[] { Setup.StageId });
            }
        }
        else if (Setup.GameMode == GameModeEnum.Coop) {
            PersistentDataController.Instance.SaveGame = null;
            PersistentDataController.Instance.SaveLocalData();
            StageEndPanel.Instance.AnimateIn();
            if (GameGlobals.ActivateAnalytics)
            {
                API.Design.NewEvent("Game Over Coop:" + Setup.StageId);
                Mixpanel.SendEvent("Game Over Coop", new string[] { "StageId" }, new object[] { Setup.StageId });
            }
        }
        else if (Setup.GameMode == GameModeEnum.Arena)
        {
            _submitGameComplete = false;
            // The win flag sent is whether team 1 still has HP, and the callback clears the
            // pending flag that LeaveGame waits on.
            ArenaService.Instance.SubmitGameResult(Setup, Earnings, _team1CurHp > 0, (a) => { _submitGameComplete = true; });
            GA.API.Design.NewEvent("Game Over Arena");
            PvpEndPanel.Instance.AnimateIn();
        }
        else if (Setup.GameMode == GameModeEnum.Duel)
            ContinuationManager.Add(1.5f, () => { LeaveGame(); });
    }

    private void HandleVictory()
    {
        CoreGameInputController.Instance.EnableUserInput = false;

        if (OnStageClear != null) OnStageClear();

        // Gems are granted only for stages with a positive GemReward that also pass
        // HasPreReqForStage(0), and only when the recorded clear time is below zero or earlier
        // than the chapter's creation timestamp.
        if (Setup.StageData != null && Setup.StageData.GemReward > 0)
        {
            int unlockTime = -1;
            PersistentDataController.Instance.User.Progression.StagesCleared.TryGetValue(Setup.StageData.Id, out unlockTime);
            bool gemEligibleTime = Setup.StageData.HasPreReqForStage(0);
            if (gemEligibleTime)
            {
                if (unlockTime < 0 || unlockTime < Setup.ChapterCreationTimestamp)
                {
                    CoreGameManager.Instance.AddGems(Setup.StageData.GemReward);
                }
            }
        }

        if (Setup.GameMode == GameModeEnum.Arena)
        {
            int coins = 0;
            int gems = 0;
            // Arena win rewards come from the current arena game when one exists; otherwise coins
            // and gems stay 0.
            if (ArenaService.Instance.CurArenaGame != null)
            {
                coins = ArenaService.Instance.CurArenaGame.CoinsIfWin;
                AddCoins(coins);
                gems = ArenaService.Instance.CurArenaGame.GemsIfWin;
                AddGems(gems);
                Earnings.ValorEarned = ArenaService.Instance.CurArenaGame.ValorIfWin;
                Earnings.StaminaEarned = ArenaService.Instance.CurArenaGame.StamIfWin;
            }

            // The coin drop is spread over the non-null team 2 units. Each slot before the last
            // drops a floored random part of an equal share, and the last slot drops whatever is
            // left, so with 300 coins and 3 units each share is 100.
            int unitsToEarnMoney = 0;
            for (int i = 0; i < _team2PlayerUnits.Count; i++)
                if (_team2PlayerUnits[i] != null) unitsToEarnMoney++;

            for (int i = 0; i < _team2PlayerUnits.Count; i++)
            {
                if (_team2PlayerUnits[i] == null) continue;

                int coinGain = 0;
                int divided = coins / unitsToEarnMoney;
                if (i != _team2PlayerUnits.Count - 1)
                {
                    coinGain = Mathf.FloorToInt(divided * UnityEngine.Random.Range(0.85f, 0.15f));
                    coins -= coinGain;
                }
                else
                {
                    coinGain = coins;
                }

                _team2PlayerUnits[i].DropCurrencyEffect(coinGain, CurrencyDropEffect.CurrencyType.Coin);
            }

            if (gems > 0)
            {
                // Gems drop from one unit: the first non-null slot found from a random start,
                // wrapping; with 5 slots and a start of 3, the order is 3, 4, 0, 1, 2.
                int gemSpawnIdx = UnityEngine.Random.Range(0, _team2PlayerUnits.Count);

                for (int i = 0; i < _team2PlayerUnits.Count; i++)
                {
                    int realIdx = (i + gemSpawnIdx) % _team2PlayerUnits.Count;
                    if (_team2PlayerUnits[realIdx] == null) continue;

                    _team2PlayerUnits[realIdx].DropCurrencyEffect(gems, CurrencyDropEffect.CurrencyType.Gem);
                    break;
                }
            }
        }

        // Results are submitted for every mode except tutorial demo games; only Adventure, Coop
        // and Arena mark a submission as pending.
        if (!CoreGameTutorialManager.RunDemoGame)
        {
            if (Setup.GameMode == GameModeEnum.Adventure || Setup.GameMode == GameModeEnum.Coop)
            {
                _submitGameComplete = false;
                UserDataService.Instance.CompleteGame(Setup, Earnings);
            }
            else if (Setup.GameMode == GameModeEnum.Arena)
            {
                _submitGameComplete = false;
                ArenaService.Instance.SubmitGameResult(Setup, Earnings, _team1CurHp > 0, (a) => { _submitGameComplete = true; });
            }
            else if (Setup.GameMode == GameModeEnum.Duel)
            {
                UserDataService.Instance.CompleteDuel(Setup, true);
            }
        }

        // The end sequence is deferred until HoldStageEndPanel is cleared.
        ContinuationManager.Add(() => { return !HoldStageEndPanel; }, () =>
        {
            PostVictorySequence();
        });
    }

    private void PostVictorySequence()
    {
        if (Setup.GameMode == GameModeEnum.Adventure || Setup.GameMode == GameModeEnum.Coop)
        {
            StageEndPanel.Instance.AnimateIn();
        }
        else if (Setup.GameMode == GameModeEnum.Arena)
        {
            PvpEndPanel.Instance.AnimateIn();
        }
        else if (Setup.GameMode == GameModeEnum.Duel)
        {
            ContinuationManager.Add(1.5f, () => { LeaveGame(); });
        }
    }

    private void HandleSubmitGameComplete()
    {
        // Handler for UserDataService's submit-complete event; it clears the pending flag that
        // LeaveGame waits on.
        _submitGameComplete = true;
    }

    public void LeaveGame()
    {
        // The save is discarded first, so leaving never leaves a resumable game behind.
        _isLeavingGame = true;

        PersistentDataController.Instance.SaveGame = null;

        if (Setup.GameMode == GameModeEnum.Coop || Setup.GameMode == GameModeEnum.Duel)
        {
            // Coop and Duel flush outgoing network commands before disconnecting.
            PhotonNetwork.SendOutgoingCommands();
            PhotonNetwork.Disconnect();
        }

        if (CoreGameTutorialManager.RunDemoGame)
        {
            // In the demo, the preload scene loads in the background but activates only when the
            // fade-out completes.
            AsyncOperation loadSceneOpseration = Application.LoadLevelAsync("PreLoadScene");
            loadSceneOpseration.allowSceneActivation = false;
            FadeCamera.FadeOut(0.75f, delegate
            {
                loadSceneOpseration.allowSceneActivation = true;
            });
        }
        else
        {
            // Scene changes stay blocked until any pending result submission completes. Leaving an
            // Arena match before its end panel shows submits a loss, and leaving Adventure or Coop
            // without the stage end panel reports the game as incomplete.
            SceneTransitionTipsOverlay.Instance.AllowSceneChange = false;
            SceneTransitionTipsOverlay.Instance.SceneToLoad = "MainMenuScene";
            SceneTransitionTipsOverlay.Instance.AnimateIn();

            if (Setup.GameMode == GameModeEnum.Arena && !PvpEndPanel.Instance.IsShowing)
            {
                _submitGameComplete = false;
                ArenaService.Instance.SubmitGameResult(Setup, Earnings, false, (a) => { _submitGameComplete = true; });
            }
            else if (Setup.GameMode == GameModeEnum.Adventure || Setup.GameMode == GameModeEnum.Coop)
            {
                if (!StageEndPanel.Instance.IsShowing)
                    UserDataService.Instance.IncompleteGame(Setup, Earnings);
            }

            ContinuationManager.Add(() => { return _submitGameComplete; }, () =>
            {
                SceneTransitionTipsOverlay.Instance.AllowSceneChange = true;
            });
        }
    }
    private void OnApplicationPause(bool pause)
    {
        if (GameGlobals.ActivateAnalytics)
        {
            // With analytics on, resuming from pause passes null to SetSessionUUID.
            if (!pause)
            {
                API.GenericInfo.SetSessionUUID(null);
            }
        }
    }
}
