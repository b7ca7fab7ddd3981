/*
 * Shows two pulsing highlight rings on the active unit. HighlightUnit kills any running pulse
 * jobs, starts one job per ring with the second delayed, and picks the owner or remote sprite.
 * Each job parents its ring to the unit and loops forever until it is killed. OffHighlight kills
 * the jobs, unparents the rings and hides them.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class UIUnitHighlightController : SolvaraMonoSingleton<UIUnitHighlightController> {
	public tk2dSprite ActiveUnitHighlightSpriteTemplate ;

	/// <summary>
	/// Sprite ids are static and looked up by name only once, then shared by every instance.
	/// </summary>
	static int _ownerUnitHighlightSpriteId = -1;
	static int _remoteUnitHighlightSpriteId = -1;

	Job _highlightUnitJob;
	Job _highlightUnitJob2;

	tk2dSprite[] _activeUnitHighlightSprite = new tk2dSprite[2];
	// Use this for initialization
	void Start () {
		if (_ownerUnitHighlightSpriteId < 0) {
			_ownerUnitHighlightSpriteId = GetHighlightSprite(0).GetSpriteIdByName("unitHighlight");
			_remoteUnitHighlightSpriteId = GetHighlightSprite(0).GetSpriteIdByName("unitHighlightRemote");
		}
		
		GetHighlightSprite(0).gameObject.SetActive(false);
		GetHighlightSprite(1).gameObject.SetActive(false);
	}

	/// <summary>
	/// Lazily creates the ring for slot 0 or 1 from the template on first use.
	/// </summary>
	tk2dSprite GetHighlightSprite(int i) {
		if (_activeUnitHighlightSprite[i] == null) {
			_activeUnitHighlightSprite[i] = Instantiate(ActiveUnitHighlightSpriteTemplate) as tk2dSprite;
		}
		return _activeUnitHighlightSprite[i];
	}

	public void HighlightUnit(UnitEntity unit) {
		// Both jobs are always created together, so checking the first one is enough before
		// killing both.
		if (_highlightUnitJob != null) {
			_highlightUnitJob.Kill();
			_highlightUnitJob2.Kill();
		}

		_highlightUnitJob = Job.Make(HighlightUnitCoroutine(GetHighlightSprite(0), unit));
		// The second ring starts 0.15 s later, so it trails the first as an echo.
		_highlightUnitJob2 = Job.Make(HighlightUnitCoroutine(GetHighlightSprite(1), unit, 0.15f));
		
		if (CoreGameManager.Instance.IsOwnerOfCurActivePlayerUnit) {
			GetHighlightSprite(0).SetSprite(_ownerUnitHighlightSpriteId);
			GetHighlightSprite(1).SetSprite(_ownerUnitHighlightSpriteId);
		} else {
			GetHighlightSprite(0).SetSprite(_remoteUnitHighlightSpriteId);
			GetHighlightSprite(1).SetSprite(_remoteUnitHighlightSpriteId);
		}
	}

	public void OffHighlight() {
		if (_highlightUnitJob != null) {
			_highlightUnitJob.Kill();
			_highlightUnitJob2.Kill();
			_highlightUnitJob = null;
			_highlightUnitJob2 = null;
		}

		// Unparenting keeps the rings from staying children of the unit, so they are not destroyed
		// along with it.
		GetHighlightSprite(0).transform.parent = null;
		GetHighlightSprite(1).transform.parent = null;
		GetHighlightSprite(0).gameObject.SetActive(false);
		GetHighlightSprite(1).gameObject.SetActive(false);
	}

	

	IEnumerator HighlightUnitCoroutine(tk2dSprite sprite, UnitEntity unit, float delay = 0) {
		if (delay > 0) {
			yield return new WaitForSeconds(delay);
		}
		
		if (!sprite.gameObject.activeSelf) {
			sprite.gameObject.SetActive(true);
		}

		sprite.transform.parent = unit.transform;
		sprite.transform.localPosition = new Vector3(0,0,0.1f);

		// Scales the ring so its width equals 2.2 times the unit radius; e.g. radius 50 with a
		// sprite 100 wide gives 1.1.
		float highlightSpriteNormScale = unit.Radius * 2.2f / sprite.CurrentSprite.boundsData[1].x;

		float scaleDownTime = 1.5f;
		// The first pulse shrinks from 8.5x that size, and later pulses from 1.9x; alpha falls
		// linearly from 1 to 0 over each 1.5 s pulse.
		float fromScale = highlightSpriteNormScale * 8.5f, toScale = highlightSpriteNormScale;

		while (true) {
			float whileLoopStartTime = Time.time;
			
			while (Time.time - whileLoopStartTime < scaleDownTime) {
				float scaleVal = Exponential.EaseOut(Time.time - whileLoopStartTime, fromScale, toScale - fromScale, scaleDownTime);
				sprite.scale = new Vector3(scaleVal, scaleVal, 1);
				Color color = sprite.color;
				color.a = Mathf.Lerp(1f, 0f, (Time.time - whileLoopStartTime) / scaleDownTime);
				sprite.color = color;
				
				yield return null;
			}

			fromScale = highlightSpriteNormScale * 1.9f;
		}
	}
}
