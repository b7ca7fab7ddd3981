/*
 * Captures the live battle into PersistentDataController.SaveGame: HP, turn and wave counters,
 * active indices, and per-unit, creep and deposit snapshots. An existing save object is reused
 * unless it is null or the turn number is zero or less. In that case a fresh SaveGameState is
 * created, which resets fields not written here, such as ResumeCount. The network controller's
 * SendGameState serializes this same object without Setup and Earnings. Peers then compare the
 * received state against their own in FixedUpdate.
 */
using UnityEngine;

public class CoreGameStateController : SolvaraMonoSingleton<CoreGameStateController> {
    public void SaveGameState() {
        if (Debug.isDebugBuild) Debug.Log("Saving game");

        if (SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame == null
			|| SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber <= 0) {
            SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame = new SaveGameState();
        }
        SaveGameState saveGame = SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame;

        saveGame.Setup = CoreGameManager.Setup;
        saveGame.Earnings = CoreGameManager.Earnings;
        saveGame.WaveNum = SolvaraMonoSingleton<CoreGameManager>.Instance.WaveNumber;
        saveGame.TurnNum = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;
        saveGame.ActiveTeamIdx = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActiveTeamIdx;
        saveGame.Team1ActiveUnitIdx = SolvaraMonoSingleton<CoreGameManager>.Instance.ActiveTeam1Idx;
        saveGame.Team2ActiveUnitIdx = SolvaraMonoSingleton<CoreGameManager>.Instance.ActiveTeam2Idx;
        saveGame.Team1CurHp = SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP;
        saveGame.Team1MaxHp = SolvaraMonoSingleton<CoreGameManager>.Instance.Team1MaxHP;
        saveGame.Team2CurHp = SolvaraMonoSingleton<CoreGameManager>.Instance.Team2CurHP;
        saveGame.Team2MaxHp = SolvaraMonoSingleton<CoreGameManager>.Instance.Team2MaxHP;

        if (saveGame.Team1PlayerUnitsState == null)
            saveGame.Team1PlayerUnitsState = new UserUnitSaveState[SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits.Count];
		
        UserUnitSaveState[] state 
			= new UserUnitSaveState[SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits.Count];
		
		// Indices in the snapshot match Team1PlayerUnits. A null unit leaves a null slot, so 3
		// units with the middle one missing give {state, null, state}.
		for (int i = 0; i < SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits.Count; ++i) {
            UserUnit u = SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits[i];
            if (u == null)
                continue;
            state[i] = new UserUnitSaveState();
            state[i].Position = u.transform.localPosition;
            state[i].StatusControl = u.StatusControl;
            state[i].SSCd = u.SpecialSkillTurnsBeforeUsable;
		}
		
		saveGame.Team1PlayerUnitsState = state;
		
		
		// Team2 player units only exist in Duel mode. In other modes Team2PlayerUnitsState is left
		// as the reused save holds it, or null on a fresh save.
		if (CoreGameManager.Setup.GameMode == GameModeEnum.Duel)
		{
			saveGame.Team2PlayerUnitsState = new UserUnitSaveState[SolvaraMonoSingleton<CoreGameManager>.Instance.Team2PlayerUnits.Count];
			
		    state = new UserUnitSaveState[SolvaraMonoSingleton<CoreGameManager>.Instance.Team2PlayerUnits.Count];
			for (int i = 0; i < SolvaraMonoSingleton<CoreGameManager>.Instance.Team2PlayerUnits.Count; ++i) {
			    UserUnit u = SolvaraMonoSingleton<CoreGameManager>.Instance.Team2PlayerUnits[i];
			    if (u == null)
			        continue;
			    state[i] = new UserUnitSaveState();
			    state[i].Position = u.transform.localPosition;
			    state[i].StatusControl = u.StatusControl;
			    state[i].SSCd = u.SpecialSkillTurnsBeforeUsable;
			}
			
			saveGame.Team2PlayerUnitsState = state;
		}

        // Creep slots stay aligned with CreepUnits; the explicit null marks a missing creep.
        CreepUnitSaveState[] creepState = new CreepUnitSaveState[SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits.Count];
        for (int i = 0; i < SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits.Count; ++i) {
            CreepUnit c = SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[i];
            if (c != null) {
                creepState[i] = new CreepUnitSaveState();
                creepState[i].Position = c.transform.localPosition;
                creepState[i].StatusControl = c.StatusControl;
                creepState[i].CurHp = c.CurHp;
				creepState[i].AttackCds = c.AttackSkillsCooldown;
            }
            else {
                creepState[i] = null;
            }
        }
        saveGame.CreepUnitsSaveState = creepState;

        DepositsSaveState[] depState = new DepositsSaveState[SolvaraMonoSingleton<CoreGameManager>.Instance.Deposits.Count];
        for (int i = 0; i < SolvaraMonoSingleton<CoreGameManager>.Instance.Deposits.Count; ++i) {
            DepositEntity dep = SolvaraMonoSingleton<CoreGameManager>.Instance.Deposits[i];
            if (dep != null) {
                depState[i] = new DepositsSaveState();
                // Deposits are recorded by GameObject name plus position and remaining duration.
                depState[i].DepositName = dep.name;
                depState[i].Position = dep.transform.localPosition;
                depState[i].RemainingDuration = dep.Remaining;
            }
        }
        saveGame.DepositsSaveState = depState;

        SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame = saveGame;

    }
}
