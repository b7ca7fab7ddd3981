/*
 * Plays a short hop on the owning unit, then shakes the field, spawns an element-tinted shockwave
 * and stuns every enemy. The hop tweens last 0.3 s in total, and the enumerator waits that long
 * before the impact, so the shake and the stuns land with the unit. _isActive is set when the
 * enumerator starts and cleared right after the stuns are applied.
 */
using System.Collections;
using UnityEngine;

public class ShockwaveFS : FriendshipSkillBase
{
	public int TurnDuration;

	public ParticleAnimationEffect ShockwaveEffect;

	private bool _isActive;

	public override string GetDescription(int skillLvl)
	{
		// The singular wording is used for 0 or 1 turns and the plural above that.
		return "Stuns all enemies for " + this.TurnDuration + ((this.TurnDuration <= 1) ? " turn." : " turns.");
	}

	public override bool IsActive
	{
		get
		{
			return this._isActive;
		}
	}

	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		ObjectPoolManager.CreatePool(this.ShockwaveEffect.gameObject, 1, false);
	}

	public override void Activate()
	{
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.ActivateEnumerator());
	}

	private IEnumerator ActivateEnumerator()
	{
		this._isActive = true;
		Transform unitSprite = this._unitEntity.SpriteParentTransform;
		Transform unitShadow = this._unitEntity.ShadowTransform;
		TweenFlow flow = new TweenFlow();
		// The sprite rises 120 relative units in 0.15 s and then drops the same amount, while the
		// shadow shrinks to 80% and regrows, so the unit ends where it started.
		flow.insert(0f, Go.to(unitSprite, 0.15f, new TweenConfig().position(new Vector3(0f, 120f, 0f), true).setEaseType(EaseType.QuadIn)));
		flow.insert(0.15f, Go.to(unitSprite, 0.15f, new TweenConfig().position(new Vector3(0f, -120f, 0f), true).setEaseType(EaseType.QuadIn)));
		flow.insert(0f, Go.to(unitShadow, 0.15f, new TweenConfig().scale(new Vector3(0.8f, 0.8f, 1f), false).setEaseType(EaseType.QuadIn)));
		flow.insert(0.15f, Go.to(unitShadow, 0.15f, new TweenConfig().scale(Vector3.one, false).setEaseType(EaseType.QuadIn)));
		flow.play();
		float t = 0f;
		while (t <= 0.3f)
		{
			yield return null;
			t += Time.fixedDeltaTime;
		}
		SolvaraMonoSingleton<GameField>.Instance.ShakeField(25f);
		GameObject go = ObjectPoolManager.InstantiateGO(this.ShockwaveEffect.gameObject);
		ParticleAnimationEffect psEffect = go.GetComponent<ParticleAnimationEffect>();
		psEffect.transform.parent = this._unitEntity.transform;
		psEffect.transform.localPosition = new Vector3(0f, 0f, -1f);
		Color c = SolvaraColor.GetElementColor1(this._unitEntity.AssignedUnitData.Elem);
		// The element colour at 40% opacity becomes the particles' start colour.
		c.a = 0.4f;
		psEffect.ParticleSys.startColor = c;
		psEffect.Activate();
		UnitEntity[] enemyUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(this._unitEntity.TeamIndex));
		for (int i = 0; i < enemyUnits.Length; i++)
		{
			// The lookup uses this skill's name and owner, so a stun from this same source is
			// refreshed to the full TurnDuration instead of a second one being added.
			StunStatus status = enemyUnits[i].StatusControl.Find<StunStatus>(base.name, this._unitEntity);
			if (status == null)
			{
				status = new StunStatus();
				status.Name = base.name;
				status.Duration = this.TurnDuration;
				enemyUnits[i].StatusControl.Add(status, this._unitEntity);
			}
			else
			{
				status.Duration = this.TurnDuration;
				status.Remaining = this.TurnDuration;
			}
		}
		this._isActive = false;
		yield break;
	}
}
