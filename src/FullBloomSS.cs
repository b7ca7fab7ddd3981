/*
 * Fires a series of explosions, borrowed from the owner's SporeBurstFS, at random points on the
 * field. Init finds that support skill, seeds the skill's random generator and pre-fills the
 * explosion pool. Activate then starts a fixed-update coroutine that keeps user input off while it
 * places each burst and fires the support skill's shots at that point. When all bursts are done,
 * the coroutine turns input back on and deactivates.
 */
using System.Collections;
using UnityEngine;

public class FullBloomSS : SpecialSkillBase
{
	public int NumOfSporeBurst = 5;
    public int BurstGainPerLvl;

    private SporeBurstFS _sporeBurst;
    UnityRandom _random;

    public override string GetDescription(int skillLvl)
    {
        return "Release " + (NumOfSporeBurst + BurstGainPerLvl * (skillLvl - 1)) + " Spore Bursts at random locations.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);
        // The generator is seeded from the unit index plus the match seed, so burst positions
        // follow from the setup rather than from the global random state.
        _random = new UnityRandom(_unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

        UserUnit u = unitEntity as UserUnit;
        if (u != null)
        {
            // A user unit has a single support skill. For creep units, the loop below takes the
            // first SporeBurstFS among several.
            _sporeBurst = u.FSSkill as SporeBurstFS;
        }
        else
        {
            CreepUnit c = unitEntity as CreepUnit;
            for (int i = 0; i < c.FSSkills.Length; i++)
            {
                _sporeBurst = c.FSSkills[i] as SporeBurstFS;
                if (_sporeBurst != null)
                    break;
            }
        }
        if (_sporeBurst != null)
            ObjectPoolManager.CreatePool(_sporeBurst.ExplosionPrefab.gameObject, NumOfSporeBurst + BurstGainPerLvl * (this._skillLvl - 1), false);
    }

	public override void Activate()
	{
        base.Activate();
        if (_sporeBurst == null)
        {
            // Without a SporeBurstFS there is nothing to fire, so no coroutine is started.
            if (Debug.isDebugBuild)
                Debug.Log("Full Bloom Error. Unit does not have Spore burst FS attached");
            return;
        }

        CoreGameFixedUpdateController.Instance.AddFixedEnumerator(ActivateEnumerator());
	}

    IEnumerator ActivateEnumerator()
    {
        CoreGameInputController.Instance.EnableUserInput = false;
        int numOfBursts = NumOfSporeBurst + BurstGainPerLvl * (this._skillLvl - 1);
        for (int x = 0; x < numOfBursts; x++)
        {
            // Every burst after the first waits about 0.1 seconds. The wait is counted by adding
            // fixedDeltaTime on each yielded step, because the coroutine runs in fixed update.
            if (x > 0)
            {
                float t = 0f;
                while (t <= 0.1f)
                {
                    yield return null;
                    t += Time.fixedDeltaTime;
                }
            }

            // X falls between 155 and 900 and Y between 250 and 1200, both offset by the field's
            // position. Every shot of this burst uses the same point.
            Vector3 burstPos = new Vector3(
                _random.Range(155, 900) + GameField.Instance.transform.position.x,
                _random.Range(250, 1200) + GameField.Instance.transform.position.y,
                LayerGuide.CREEP_UNITS_Z_POS);
            for (int i = 0; i < _sporeBurst.NumberOfShots; i++)
            {
                if (i > 0)
                {
                    float t = 0f;
                    while (t <= _sporeBurst.DelayBetweenShots)
                    {
                        yield return null;
                        t += Time.fixedDeltaTime;
                    }
                }
                // Once the owner is destroyed, this burst's remaining shots stop. Later bursts hit
                // the same check and fire nothing.
                if (_unitEntity == null)
                    break;
                if (_sporeBurst.ActivateSkillSfx != null)
                    tk2dUIAudioManager.Instance.Play(_sporeBurst.ActivateSkillSfx);
                GameObject go = ObjectPoolManager.InstantiateGO(_sporeBurst.ExplosionPrefab.gameObject, burstPos, Quaternion.identity);
                ExplosionEntity explosion = go.GetComponent<ExplosionEntity>();

                // so that user can attach other FS skills to its explosions
                if (_sporeBurst.OnInitialiseFSProjectile != null)
                {
                    _sporeBurst.OnInitialiseFSProjectile(explosion);
                }

                // The callback above runs before these fields are set, so any value it writes to
                // them is replaced here. The damage percent grows linearly: a base of 1.0 with 0.2
                // per level gives 1.4 at level 3.
                explosion.PercentOfUnitAtk = _sporeBurst.PercentageOfUnitAttack + (this._skillLvl - 1) * _sporeBurst.PercentGainPerLvl;
                explosion.NumberOfHits = _sporeBurst.NumberOfHitsPerShot;
                explosion.DelayBetwHits = _sporeBurst.DelayBetweenHits;
                explosion.ActivateOthersFS = false; // so that additional spore explsion's early damage and direct damage will not trigger fs
                // The hit radius is the support skill's radius plus the owner's own radius.
                explosion.Init(_unitEntity, _sporeBurst.Radius + _unitEntity.Radius);
                explosion.VisualIntensity = _sporeBurst.VisualIntensity;
            }
        }
        CoreGameInputController.Instance.EnableUserInput = true;
        Deactivate();
    }
}
