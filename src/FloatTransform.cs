/*
 * Bobs local y on a sine wave of amplitude 5, with a random phase per instance, until destroyed.
 */
using UnityEngine;
using System.Collections;

public class FloatTransform : MonoBehaviour
{
	IEnumerator Start()
	{
		Transform t = this.transform;
		float timeOffset = Random.Range(0.0f, 100.0f);
		Vector3 buf = t.localPosition;
		while (this)
		{
			buf.y = Mathf.Sin(timeOffset + Time.timeSinceLevelLoad * 4.0f) * 5.0f;
			t.localPosition = buf;
			yield return null;
		}
	}
}
