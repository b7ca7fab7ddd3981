using UnityEngine;

public static class MyRandom
{
	/// <summary>
	/// -1 or 1 with even chance.
	/// </summary>
	public static int Sign
	{
		get { return Random.value < 0.5f ? -1 : 1; }
	}
}
