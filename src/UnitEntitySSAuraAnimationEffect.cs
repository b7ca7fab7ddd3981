/*
 * Shows an element-coloured aura on a caster and can spread copies of it. TransferToAllAllyTween
 * and TransferToAllEnemiesTween each take one pooled clone for every other live unit of the chosen
 * team, activate it on the caster and tween it onto that unit, keeping each clone as a child.
 * Deactivate stops the particles, deactivates every active child, and recycles the object once the
 * particles' start lifetime has passed. CasterUnit must be set before Activate.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class UnitEntitySSAuraAnimationEffect : BaseAnimationEffect
{
    [SerializeField] private ParticleSystem _particleSys;

    public UnitEntity CasterUnit { get; set; }

    public static float TransferTweenDuration = 0.5f;

    private List<UnitEntitySSAuraAnimationEffect> _children = new List<UnitEntitySSAuraAnimationEffect>();

    private bool _deactivating;

    public override void Activate()
    {
        // Reset here because a pooled object may come back with the flag still set from its last
        // Deactivate.
        _deactivating = false;
        transform.parent = CasterUnit.transform;

        transform.localPosition = new Vector3(0f, 0f, 0.1f);

        if (_particleSys)
        {
            _particleSys.startColor = SolvaraColor.GetElementColor2(CasterUnit.AssignedUnitData.Elem);
            _particleSys.Play();
        }
    }

    public void TransferToUnitTween(UnitEntity toUnit)
    {
        float unitOffset = 0.1f;
        // Creep targets get a z offset of -1 instead of 0.1; x and y end at the unit's centre.
        if (toUnit as CreepUnit != null) unitOffset = -1f;

        // Reparenting first makes the tween end at the target's local origin and keeps the aura on
        // the unit as it moves.
        transform.parent = toUnit.transform;
        Go.to(transform, TransferTweenDuration, new TweenConfig().localPosition(new Vector3(0f, 0f, unitOffset)).setEaseType(EaseType.CubicInOut));
    }

    public void TransferToAllAllyTween()
    {
        UnitEntity[] units = CoreGameManager.Instance.GetUnitsFromTeam(CasterUnit.TeamIndex);

        for (int i = 0; i < units.Length; i++)
        {
            if (units[i] == null)
                continue;
            if (units[i] == CasterUnit)
                continue;

            // Each clone is made from this object as the template at the caster's position, then
            // carries the same caster.
            GameObject clone = ObjectPoolManager.InstantiateGO(gameObject, CasterUnit.transform.position);
            var cloneScript = clone.GetComponent<UnitEntitySSAuraAnimationEffect>();
            cloneScript.CasterUnit = CasterUnit;
            cloneScript.Activate();
            cloneScript.TransferToUnitTween(units[i]);

            // Kept so Deactivate can tear the clones down with this aura; each call to a transfer
            // method adds another set.
            _children.Add(cloneScript);
        }
    }

    public void TransferToAllEnemiesTween()
    {
        UnitEntity[] units = CoreGameManager.Instance.GetUnitsFromTeam(CoreGameManager.Instance.GetOpposingTeamIdx(CasterUnit.TeamIndex));

        for (int i = 0; i < units.Length; i++)
        {
            if (units[i] == null)
                continue;
            if (units[i] == CasterUnit)
                continue;

            GameObject clone = ObjectPoolManager.InstantiateGO(gameObject, CasterUnit.transform.position);

            var cloneScript = clone.GetComponent<UnitEntitySSAuraAnimationEffect>();
            cloneScript.CasterUnit = CasterUnit;
            cloneScript.Activate();
            cloneScript.TransferToUnitTween(units[i]);

            _children.Add(cloneScript);
        }
    }

    public override void Deactivate()
    {
        // The flag stops repeat calls during the wait before recycling, and an inactive object is
        // ignored.
        if (!gameObject.activeSelf || _deactivating)
            return;
        _deactivating = true;

        if (_particleSys)
            _particleSys.Stop();

        for (int i = 0; i < _children.Count; i++)
        {
            if (_children[i] != null && _children[i].gameObject.activeSelf)
            {
                _children[i].Deactivate();
            }
                
        }
        // Cleared so a reused pooled object does not deactivate clones it no longer owns.
        _children.Clear();

        if (_particleSys)
			StartCoroutine(Utility.WaitForSecondsCallBackCoroutine(_particleSys.startLifetime, delegate {
				ObjectPoolManager.RecycleToPool(gameObject);
			}));
    }

    IEnumerator DeactivateAfterTime(float seconds)
    {
        float t = 0f;

        while (t <= seconds)
        {
            yield return null;

            t += Time.fixedDeltaTime;
        }

        Deactivate();
    }
}
