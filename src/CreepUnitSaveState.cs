/*
 * Per-creep snapshot: local position, current HP, attack skill cooldowns and status.
 */
using UnityEngine;
using System;


[Serializable]
public class CreepUnitSaveState {
    public Vector3 Position;
    public int CurHp;
    public int[] AttackCds;
    public StatusController StatusControl;
}
