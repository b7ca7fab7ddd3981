// The creep code also names this enum CreepUnitColliderType.
global using CreepUnitColliderType = ColliderTypeEnum;

/// <summary>
/// A creep's collider: a circle of Radius, or a box of Radius by HalfHeight.
/// </summary>
public enum ColliderTypeEnum
{
    Circle,
    Box
}
