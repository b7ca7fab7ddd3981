/*
 * While enabled, every five seconds tweens the local position to a random point within 50 units of
 * the parent origin, keeping z.
 */
using UnityEngine;

using System.Collections;
using System.Collections.Generic;

public class EdgeCloudMovement : SolvaraMonoBehaviour {

	void OnEnable(){
		this.StartCoroutine(this.ShakeTransformCoroutine());
	}

	IEnumerator ShakeTransformCoroutine()
	{
		while ( true ) {
			Vector3 pos = (Vector3)( Random.insideUnitCircle * 50 );
			pos.z = transform.localPosition.z;
			Go.to(transform, 5f, new TweenConfig().localPosition(pos, false).setEaseType(EaseType.SineInOut));
			yield return new WaitForSeconds(5f);
		}
	}
}
