using UnityEngine;

/// <summary>
/// Vector conversions used by skills on the play plane.
/// </summary>
public static class VectorExtensions
{
	/// <summary>
	/// The point on the play plane: x and y, dropping z.
	/// </summary>
	public static Vector2 ToVector2(this Vector3 v)
	{
		return new Vector2(v.x, v.y);
	}
}
