/*
 * Spills goo puddles around the unit that damage and slow enemies stepping into them. Init queues
 * LayGooEnumerator on the fixed-update controller. After an optional wait, the enumerator picks a
 * pattern by skill level, places each puddle at an offset from the unit and wires its trigger
 * events. All puddles share _objsInGoo, which holds enemies currently inside goo so each is hit
 * once per entry.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SpillGooPS : PassiveSkillBase
{
	private static float _gooSpacingRadius = 50f;
	/// <summary>
	/// Twelve patterns indexed by level minus one: levels 1–4 place one puddle up, right, down or
	/// left; 5–8 place two in that direction; 9–12 place three. Each entry counts steps away from
	/// the unit along one axis.
	/// </summary>
	private static Vector2[][] _gooDropPattern = new Vector2[][]{
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (0, 1)
		},
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (1, 0)
		},
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (0, -1)
		},
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (-1, 0)
		},
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (0, 1),
		// pos 2. idx 1
			new Vector2 (0, 2)
		},
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (1, 0),
		// pos 2. idx 1
			new Vector2 (2, 0)
		},
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (0, -1),
		// pos 2. idx 1
			new Vector2 (0, -2)
		},
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (-1, 0),
		// pos 2. idx 1
			new Vector2 (-2, 0)
		},
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (0, 1),
		// pos 2. idx 1
			new Vector2 (0, 2),
		// pos 3. idx 2
			new Vector2 (0, 3)
		},
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (1, 0),
		// pos 2. idx 1
			new Vector2 (2, 0),
		// pos 3. idx 2
			new Vector2 (3, 0)
		},
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (0, -1),
		// pos 2. idx 1
			new Vector2 (0, -2),
		// pos 3. idx 2
			new Vector2 (0, -3),
		},
		new Vector2[]{ // pos 1. idx 0
			new Vector2 (-1, 0),
		// pos 2. idx 1
			new Vector2 (-2, 0),
		// pos 3. idx 2
			new Vector2 (-3, 0)
		},
	};

	// stores the values of the skill params
	public float PercentOfAtk;
	public GooEntity GooPrefab;
	public AudioClip GetHitSfx;
	public float PercentOfSlow;
	/// <summary>
	/// Shared by all of this skill's puddles, so an enemy entering a second puddle before leaving
	/// the first is not hit again.
	/// </summary>
	List<UnitEntity> _objsInGoo = new List<UnitEntity> (6);

	public override string GetDescription (int skillLvl)
	{
		return "Drops puddle(s) of goo onto the field that slows enemies' speed by " + (PercentOfSlow * 100).ToString ("0.##") + "% and deal " + (PercentOfAtk * 100).ToString ("0.##") + "% of ATK as damage" +
		" when tread over. Slow effects by Goo do not stack.";
	}

	public override void Init (UnitEntity unitEntity, int skillLvl)
	{
		base.Init (unitEntity, skillLvl);

		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator (LayGooEnumerator (CoreGameManager.IsLoadingSavedGame));
	}

	IEnumerator LayGooEnumerator (bool skipDelay)
	{
		if (!skipDelay) {
			float t = 0f;
			// Waits half of GameField.BgTweenDuration, counted in fixed time steps, unless a saved
			// game is loading.
			while (t <= GameField.BgTweenDuration * 0.5f) {
				yield return null;
				t += Time.fixedDeltaTime;
			}
		}

		// Clamping writes back to _skillLvl, so levels outside 1..12 use the nearest pattern
		// instead of indexing past the table.
		_skillLvl = Mathf.Clamp (_skillLvl, 1, _gooDropPattern.Length);


		Vector2[] gooPattern = _gooDropPattern [_skillLvl - 1];
		for (int i = 0; i < gooPattern.Length; i++) {
			// Per axis the first step moves the unit radius plus 50 and each further step 100
			// more: with radius 40, x = 1 gives 90 and x = 2 gives 100 + 90 = 190. The y axis uses
			// 15 less on its first step, and a 0 component gives 0 because both terms vanish.
			var offset3 = new Vector3 (
				              Mathf.Sign (gooPattern [i].x) * Mathf.Max (0, Mathf.Abs (gooPattern [i].x) - 1) * _gooSpacingRadius * 2
			              + Mathf.Sign (gooPattern [i].x) * Mathf.Clamp01 (Mathf.Abs (gooPattern [i].x)) * (_unitEntity.Radius + _gooSpacingRadius),
				              Mathf.Sign (gooPattern [i].y) * Mathf.Max (0, Mathf.Abs (gooPattern [i].y) - 1) * _gooSpacingRadius * 2
			              + Mathf.Sign (gooPattern [i].y) * Mathf.Clamp01 (Mathf.Abs (gooPattern [i].y)) * (_unitEntity.Radius + _gooSpacingRadius - 15),
				              0f
			              );

			// Horizontal puddles are lowered by a quarter of the unit radius and vertical ones by
			// 10; y = -1 with radius 40 ends at -75 - 10 = -85.
			if (offset3.x != 0) {
				offset3.y -= _unitEntity.Radius / 4;
			} else {
				offset3.y -= 10;
			}

			var unitPos = _unitEntity.transform.position;
			var goo = Instantiate (GooPrefab, unitPos + offset3, Quaternion.identity) as GooEntity;
			goo.transform.parent = _unitEntity.transform.parent;
			goo.Init (_unitEntity);
			goo.TriggerEnterAction += delegate (Collider col) {
				var colUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderEntityUnit (col);

				// only affect enemy teams
				if (!_unitEntity || colUnit == null || colUnit.TeamIndex == _unitEntity.TeamIndex)
					return;

                // The enemy stays listed until TriggerExitAction removes it, so standing in the
                // goo does not repeat the damage.
                if (_objsInGoo.Contains(colUnit))
                    return;

                // Recorded before the active-team check, so an entry while the active team index
                // is 0 or below still uses up its one hit.
                _objsInGoo.Add(colUnit);

				var idx = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActiveTeamIdx;
				if (idx <= 0)
					return;

				var dmgObj = _unitEntity.CreateDamageObj (colUnit, colUnit.transform.position.ToVector2 (), 
				                 PercentOfAtk, DamageType.PS);
				_unitEntity.DealDamageToTargetInDmgObj (dmgObj);

				tk2dUIAudioManager.Instance.Play (GetHitSfx);

				if (PercentOfSlow > 0f) {

					// Looked up by name only, so goo slows refresh one status instead of stacking;
					// an existing one is reset to the same value with 5 turns remaining.
					var slow = colUnit.StatusControl.Find<SpeedBoostStatus> (name);
					if (slow != null) {
						slow.ResetValue (-PercentOfSlow);
						slow.Remaining = 5;
					} else {
						slow = new SpeedBoostStatus ();
						slow.Name = name;
						slow.AddedSPDMult = -PercentOfSlow;
						slow.Duration = 5;
						slow.Remaining = 5;
						colUnit.StatusControl.Add (slow, _unitEntity);
					}
						
					// Only the current active player unit has its velocity scaled straight away; a
					// 0.3 slow leaves 0.7 of its speed.
					if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == colUnit)
						colUnit.SetVelocityMultBasedOnCur (1f - PercentOfSlow);

					SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast (dmgObj.WorldPos, 
						"GOO",
						SolvaraColor.ElementColor1 [(int)_unitEntity.AssignedUnitData.Elem], 
						SolvaraColor.ElementColor2 [(int)_unitEntity.AssignedUnitData.Elem],
						0.7f);
				}
			};
			goo.TriggerExitAction += delegate(Collider col) {
				var colUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderEntityUnit (col);
                _objsInGoo.Remove(colUnit);
            };

			var spritePos = goo.Sprite.transform.localPosition;
            // Puddles past the first y step shift z by 0.1 per extra step with the sign of y;
            // x-only and first-step puddles stay at GROUND_DEPOSITS_Z_POS.
            spritePos.z = LayerGuide.GROUND_DEPOSITS_Z_POS + Mathf.Sign(gooPattern[i].y) * 
                            Mathf.Max(0, Mathf.Abs(gooPattern[i].y) - 1) * 0.1f;
			goo.Sprite.transform.localPosition = spritePos;

			// Reparented to the unit itself so the puddle follows it; the tweens then grow the
			// sprite from half scale and slide it out from the unit's position at the sprite's
			// depth over 0.3 s.
			goo.transform.parent = _unitEntity.transform;
			unitPos.z = goo.Sprite.transform.position.z;
			Go.from (goo.Sprite.transform, 0.3f, new TweenConfig ().scale (0.5f).setEaseType (EaseType.QuintOut));
			Go.from (goo.Sprite.transform, 0.3f, new TweenConfig ().position (unitPos).setEaseType (EaseType.CubicOut));
		}
	}
}
