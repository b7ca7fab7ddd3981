/*
 * Spins the object about z by -360 degrees each second, endlessly.
 */
using UnityEngine;

public class RotateTransform : MonoBehaviour
{
	void Start()
	{
		Go.to(this.transform, 1, new TweenConfig().localRotation(new Vector3(0, 0, -360), true).setIterations(-1));
	}
}
