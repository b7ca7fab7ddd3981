using UnityEngine;

/// <summary>
/// One edge of the battlefield. PushAxis points into the field: a unit moving against it has that
/// velocity component flipped.
/// </summary>
public class WallEntity : SolvaraMonoBehaviour
{
    public Vector2 PushAxis;
}
