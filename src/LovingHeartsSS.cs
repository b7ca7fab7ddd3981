/*
 * While the skill is active, each time the owner rebounds off a wall it may drop a Heal deposit at
 * the contact point, up to MaxHeartsSpawnable per activation. Activate resets the drop count,
 * reseeds the random generator, hooks CollidedWithWall and plays a heart effect attached to the
 * unit. Deactivate unhooks the event.
 */
using System;
using UnityEngine;

public class LovingHeartsSS : SpecialSkillBase
{
    public LovingHeartsEffect LovingHeartsPrefab;
    public float BasePercentBonus;
    public float PercentGainPerLvl = 0.1f;
    public int MaxHeartsSpawnable = 5;

    UnityRandom _random;

    int _count;

    public override string GetDescription(int skillLvl)
    {
        return (BasePercentBonus + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " chance of creating a 'Heal' item when rebounding off a wall.";
    }

    public override void Activate()
    {
        base.Activate();
        _count = 0;
        _random = new UnityRandom(_unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
        _unitEntity.CollidedWithWall += HandleCollisionWithWall;

        GameObject go = ObjectPoolManager.InstantiateGO(LovingHeartsPrefab.gameObject, this._unitEntity.transform.position, Quaternion.identity);
        go.transform.parent = _unitEntity.transform;

        LovingHeartsEffect lhe = go.GetComponent<LovingHeartsEffect>();
        lhe.Play();
    }

    public override void Deactivate()
    {
        _unitEntity.CollidedWithWall -= HandleCollisionWithWall;
        base.Deactivate();
    }

    private void HandleCollisionWithWall(Vector2 collisionPos)
    {
        // The cap is checked first, so no roll is made once the count reaches MaxHeartsSpawnable.
        // For example, base 0.1 and a gain of 0.1 at level 3 give a 0.3 chance per rebound.
        if (_count < MaxHeartsSpawnable && _random.Range(0f, 1f) < BasePercentBonus + PercentGainPerLvl * (_skillLvl - 1))
        {
            _count++;
            CoreGameManager.Instance.CreateDeposit("Heal", collisionPos);
        }
    }
}
