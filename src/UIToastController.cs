/*
 * Spawns the in-battle floating damage, text and heal toasts and hit effects from object pools. It
 * keeps a per-turn hit counter and player damage total and writes the one-turn best hits and
 * damage to the user's records. It also drives Time.timeScale in Update for short slow-motion
 * windows. ResetForNewTurn clears the per-turn counters between turns. Start must run before any
 * toast call, because it creates the pools and the hit-count tween.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class UIToastController : SolvaraMonoSingleton<UIToastController> {
	public GameObject ToastTextMeshPrefab;
	public GameObject HealToastTextPrefab;
	public GameObject HitEffectPrefab;
	
	public Color FireElementColor1;
	public Color FireElementColor2;
	public Color GrassElementColor1;
	public Color GrassElementColor2;
	public Color WaterElementColor1;
	public Color WaterElementColor2;
	public Color LightElementColor1;
	public Color LightElementColor2;
	public Color DarkElementColor1;
	public Color DarkElementColor2;

	public GameObject HitCountRootNodeGO;
	public tk2dTextMesh HitCountTextMesh;


	/// <summary>
	/// Hits and player damage in the current turn; _lastTurnPlayerDmg keeps the total from the
	/// previous reset.
	/// </summary>
	int _hitCount;
	int _lastTurnPlayerDmg;
	int _totalPlayerDamage;

	TweenFlow _hitCountTween;

	/// <summary>
	/// Base z for damage toasts; each hit shifts its toast slightly from this value so overlapping
	/// numbers get distinct depths.
	/// </summary>
	static readonly float _dmgTextZLayer = -111f;
	public int HitCount { get { return _hitCount; } }
	public int PlayerLastTurnDmg { get { return _lastTurnPlayerDmg; } }

	bool _enableTimeScale = true;
	public bool EnableTimeScale { get { return _enableTimeScale; } set { _enableTimeScale = value; } }

	/// <summary>
	/// Slow-motion state measured in real time: the window end, the timescale used inside it, and
	/// whether timescale eases back to 1 afterwards instead of snapping.
	/// </summary>
	float _slowMotionTillTime = -1;
	float _slowTargetTimescale = 0.1f;
	bool _lerpSlowMotionRecovery = false;
	
	/// <summary>
	/// Pool sizes cap how many toasts can be alive at once: 100 damage texts, 50 hit effects and 10
	/// heal texts.
	/// </summary>
	void Start () {
		HitCountRootNodeGO.SetActive(false);
		ObjectPoolManager.CreatePool(ToastTextMeshPrefab, 100, false);
		ObjectPoolManager.CreatePool(HitEffectPrefab, 50, false);
		ObjectPoolManager.CreatePool(HealToastTextPrefab, 10, false);

		// The punch scale and shake run together from time 0. autoRemoveOnComplete is false so the
		// same flow can be restarted on every hit.
		_hitCountTween = new TweenFlow();
		_hitCountTween.insert(0, new Tween(HitCountTextMesh, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dTextMeshScaleTweenProperty(new Vector3(2,2,1))).setEaseType(EaseType.Punch)));
		_hitCountTween.insert(0, new Tween(HitCountTextMesh.transform, 1, new TweenConfig().shake(new Vector3(20, 20, 0), ShakeType.Position).setEaseType(EaseType.QuintOut)));
		_hitCountTween.autoRemoveOnComplete = false;
	}

	protected override void OnDestroy () {
		// The flow is destroyed only while the Go tween manager still exists.
		if (Go.reference) {
			_hitCountTween.destroy();
		}
		base.OnDestroy();
	}

	public void ResetForNewTurn() {
		_hitCount = 0;

		// The turn damage is rolled over only when a player unit is active; otherwise the running
		// total carries into the next turn.
		if (CoreGameManager.Instance.CurActivePlayerUnitIdx >= 0) {
			_lastTurnPlayerDmg = _totalPlayerDamage;
			_totalPlayerDamage = 0;
		}

		HitCountRootNodeGO.SetActive(false);
	}

	public void CreateDamageToast(DamageObject damageObj) {
		
		// Only damage from the local setup team counts toward hits and damage records. This
		// happens before the pool check below, so records still update when no toast can be shown.
		if (damageObj.Originator != null && damageObj.Originator.TeamIndex == CoreGameManager.Setup.TeamIdx) {
			AddHitCount();
			_totalPlayerDamage += damageObj.OriginalDmg + damageObj.AdditionalDmg;
			
			if (_totalPlayerDamage > PersistentDataController.Instance.User.Records.ClientUpdated.OneTurnMostDamage) {
				PersistentDataController.Instance.User.Records.ClientUpdated.OneTurnMostDamage = _totalPlayerDamage;
			}
		}
		
		ObjectPool pool = ObjectPoolManager.GetPool(ToastTextMeshPrefab);
		// When the pool has no free object, the toast is skipped.
		if (pool.Count <= 0) {
			return;
		}

		GameObject go = ObjectPoolManager.InstantiateGO(ToastTextMeshPrefab);
		tk2dTextMesh textMesh = go.GetComponent<tk2dTextMesh>();
		textMesh.text = damageObj.OriginalDmg.ToString();
		textMesh.scale = Vector3.one;

		
		// The colour comes from the explicit element, else the attacker's element, else the
		// target's; with none of these it stays Dark.
		ElementEnum element = ElementEnum.Dark;
		if (damageObj.Element.HasValue) {
			element = damageObj.Element.Value;
		} else if (damageObj.Originator) {
			element = damageObj.Originator.AssignedUnitData.Elem;
		} else if (damageObj.Target) {
			element = damageObj.Target.AssignedUnitData.Elem;
		}
		if (element == ElementEnum.Dark) {
			textMesh.color = DarkElementColor1;
			textMesh.color2 = DarkElementColor2;
		} else if (element == ElementEnum.Fire) {
			textMesh.color = FireElementColor1;
			textMesh.color2 = FireElementColor2;
		} else if (element == ElementEnum.Nature) {
			textMesh.color = GrassElementColor1;
			textMesh.color2 = GrassElementColor2;
		} else if (element == ElementEnum.Light) {
			textMesh.color = LightElementColor1;
			textMesh.color2 = LightElementColor2;
		} else if (element == ElementEnum.Water) {
			textMesh.color = WaterElementColor1;
			textMesh.color2 = WaterElementColor2;
		}
		
		Vector2 dir = Random.insideUnitCircle;
		// insideUnitCircle has length at most 1, so the spawn offset is at most 20 units from the
		// hit point, and the toast then drifts along the same direction.
		Vector2 offset = dir * Random.Range(10f, 20f);

		// Example: at the 3rd hit the toast sits at z = -111 - 0.003 = -111.003.
		textMesh.transform.position = new Vector3(damageObj.WorldPos.x + offset.x, damageObj.WorldPos.y + offset.y, _dmgTextZLayer - _hitCount * 0.001f);
		Go.to(textMesh.transform, 0.9f, new TweenConfig().localPosition(dir * 100).setEaseType(EaseType.QuartOut));
		
		// The text stays opaque for 0.7 s and then fades over 0.3 s; recycling at 1.01 s waits
		// until that fade is done.
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(go, 0.3f, 1, 0, null, 0.7f, true, EaseType.Linear);

		if (damageObj.AdditionalDmg != 0) {
			// Bonus damage makes the number count up from the base to the total, starting 0.1 s in
			// and lasting 0.4 s, before the toast is recycled.
			StartCoroutine(TweenDamageNumberCoroutine(textMesh, damageObj.OriginalDmg, damageObj.OriginalDmg + damageObj.AdditionalDmg, 0.4f, 0.1f));
		}
		
		ObjectPoolManager.RecycleToPool(go, 0.3f + 0.7f + 0.01f);
	}

	/// <summary>
	/// Counts the shown value from `from` to `to` with a quadratic ease-out while the scale eases
	/// from 1 toward 1.25 (or 0.75 when decreasing). Values of 10000 or more are shown in
	/// thousands, e.g. 12345 shows "12K". The final text is set to the exact, unabbreviated `to`.
	/// </summary>
	IEnumerator TweenDamageNumberCoroutine(tk2dTextMesh textMesh, int from, int to, float duration, float delay) {
		yield return new WaitForSeconds(delay);

		float t = 0;
		float valD = to - from;
		float scaleD = to > from ? 0.25f : -0.25f;

		while (t < duration) {
			t += Time.deltaTime;
			
			int val = (int) Quadratic.EaseOut(t, from, valD, duration);

			string text = string.Empty;
			if (val < 10000) {
				text = val.ToString();
			} else {
				text = (val/1000) + "K";
			}

			// The mesh is rewritten only when the string changes.
			if (!text.Equals(textMesh.text)) {
				textMesh.text = text;
			}

			float scale = Exponential.EaseOut(t, 1, scaleD, duration);
			textMesh.scale = Vector3.one * scale;

			yield return null;
		}

		textMesh.text = to.ToString();
	}

	public void AddHitCount() {
		_hitCount++;
		
		// The record keeps the highest hit count seen in any single turn.
		PersistentDataController.Instance.User.Records.ClientUpdated.OneTurnMostHits = Mathf.Max(PersistentDataController.Instance.User.Records.ClientUpdated.OneTurnMostHits, _hitCount);
		
		HitCountRootNodeGO.SetActive(true);
		HitCountTextMesh.text = _hitCount.ToString();
		
		// Restarting replays the punch and shake from the beginning even if the previous hit's
		// animation is still running.
		_hitCountTween.restart(true);
	}

	public void CreateTextToast(Vector2 position, string text, Color color1, Color color2, float scale = 0.8f) {
		ObjectPool pool = ObjectPoolManager.GetPool(ToastTextMeshPrefab);
		if (pool.Count <= 0) {
			return;
		}

		GameObject go = ObjectPoolManager.InstantiateGO(ToastTextMeshPrefab);
		tk2dTextMesh textMesh = go.GetComponent<tk2dTextMesh>();
		textMesh.text = text;
		textMesh.scale = new Vector3(scale, scale, 1);
		textMesh.color = color1;
		textMesh.color2 = color2;
		
		Vector2 dir = Random.insideUnitCircle;
		Vector2 offset = dir * Random.Range(0f, 20f);
		
		// General text toasts sit one unit past the damage-toast base, at z -112. They fade from
		// 1.2 s to 1.5 s and are recycled at 1.6 s.
		textMesh.transform.position = new Vector3(position.x + offset.x, position.y + offset.y, _dmgTextZLayer - 1f);
		Go.to(textMesh.transform, 1.5f, new TweenConfig().localPosition(dir * 50).setEaseType(EaseType.QuadOut));
		
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(go, 0.3f, 1, 0, null, 1.2f, true, EaseType.Linear);
		
		ObjectPoolManager.RecycleToPool(go, 0.3f + 1.2f + 0.1f);
	}

	public void CreateHealTextToast(Vector2 position, string text) {
		// Heal toasts skip the free-count check and leave their animation and lifetime to the
		// HealToastText's own coroutine.
		GameObject go = ObjectPoolManager.InstantiateGO(HealToastTextPrefab, position, Quaternion.identity);
		HealToastText healToastText = go.GetComponent<HealToastText>();
		healToastText.HealAmtText.text = text;
		StartCoroutine(healToastText.PlayCoroutine());
	}

	/// <summary>
	/// Returns the second colour of each element pair, or white for any element not listed.
	/// </summary>
	public Color GetElementColor(ElementEnum element) {
		if (element == ElementEnum.Dark) {
			return DarkElementColor2;
		}
		if (element == ElementEnum.Fire) {
			return FireElementColor2;
		}
		if (element == ElementEnum.Nature) {
			return GrassElementColor2;
		}
		if (element == ElementEnum.Light) {
			return LightElementColor2;
		}
		if (element == ElementEnum.Water) {
			return WaterElementColor2;
		}
		return Color.white;
	}

	public void CreateHitEffect(DamageObject dmgObj, float maxRadius = 100) {
		ObjectPool pool = ObjectPoolManager.GetPool(HitEffectPrefab.gameObject);
		if (pool.Count <= 0) {
			return;
		}

		GameObject go = ObjectPoolManager.InstantiateGO(HitEffectPrefab.gameObject);
		AbilityHitEffect hitEffect = go.GetComponent<AbilityHitEffect>();
		hitEffect.Activate(dmgObj.WorldPos, dmgObj.Originator.AssignedUnitData.Elem, maxRadius);
	}

	/// <summary>
	/// A strike starts a 0.5 s half-speed window only when no window is active, so it cannot cut
	/// short or override a boss slowdown.
	/// </summary>
	public void StrikeSlowMotion() {
		if (Time.realtimeSinceStartup > _slowMotionTillTime) {
			_slowMotionTillTime = Time.realtimeSinceStartup + 0.5f;
			_slowTargetTimescale = 0.5f;
			_lerpSlowMotionRecovery = false;
		}
	}

	/// <summary>
	/// Always overrides any current window: two real seconds at 0.2 speed, then an eased return to
	/// normal speed.
	/// </summary>
	public void BossDeathSlowMotion() {
		_slowMotionTillTime = Time.realtimeSinceStartup + 2f;
		_slowTargetTimescale = 0.2f;
		_lerpSlowMotionRecovery = true;
	}

	void Update() {
		if (PvpEndPanel.Instance.IsShowing || StageEndPanel.Instance.IsShowing) {
			return;
		}
		
		if (!_enableTimeScale) {
			return;
		}

		// Real time is used so the slowed timescale does not stretch its own window.
		if (Time.realtimeSinceStartup < _slowMotionTillTime) {
			Time.timeScale = _slowTargetTimescale;
		} else if (_lerpSlowMotionRecovery) {
			// Each frame closes a share of the gap to 1 equal to twice the unscaled frame time; at
			// 60 fps, 0.2 becomes about 0.227 after one frame.
			Time.timeScale = Mathf.Lerp(Time.timeScale, 1f, Time.unscaledDeltaTime * 2f);
		} else {
			Time.timeScale = 1f;
		}
	}
}
