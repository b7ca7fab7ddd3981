/*
 * Whole-battle snapshot filled by CoreGameStateController and sent as JSON. Earnings is nullable
 * so SendGameState can strip it; unit arrays keep null slots aligned with live lists.
 */
using UnityEngine;
using System;



[Serializable]
public class SaveGameState {
    public int ResumeCount;
    public CoreGameSetup Setup;
    public CoreGameEarnings? Earnings;



    public int Team1CurHp;
    public int Team1MaxHp;
    public int Team2CurHp;
    public int Team2MaxHp;
    public int WaveNum;
    public int TurnNum;
    public int ActiveTeamIdx;
    public int Team1ActiveUnitIdx;
    public int Team2ActiveUnitIdx;
    public UserUnitSaveState[] Team1PlayerUnitsState;
    public UserUnitSaveState[] Team2PlayerUnitsState;
    public CreepUnitSaveState[] CreepUnitsSaveState;
    public DepositsSaveState[] DepositsSaveState;
}
