/*
 * Per-player-unit snapshot; SSCd holds SpecialSkillTurnsBeforeUsable.
 */
using UnityEngine;
using System;

[Serializable]
public class UserUnitSaveState {
    public Vector3 Position;
    public StatusController StatusControl;
    public int SSCd;
}
