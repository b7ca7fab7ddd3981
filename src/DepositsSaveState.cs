/*
 * Per-deposit snapshot: local position, remaining duration and GameObject name.
 */
using UnityEngine;
using System;

[Serializable]
public class DepositsSaveState {
    public Vector3 Position;
    public int RemainingDuration;
    public string DepositName;
}
