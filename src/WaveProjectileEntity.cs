/*
 * Pooled expanding wave that grows from zero to _radius while fading out, reporting or damaging
 * units it reaches. Init stores settings, colors the sprite and schedules EmitWaveCoroutine, which
 * recycles the object once more than _fadeOutTime plus 0.1 s of fixed time has passed. In ally
 * mode OnTriggerEnter only passes teammates to WaveHitsUnit; otherwise enemies get DamageCoroutine
 * when a damage share is set, or go to WaveHitsUnit when it is not.
 */
using UnityEngine;
using System.Collections;
using System;

public class WaveProjectileEntity : FriendshipSkillEntity {

    /// <summary>
    /// Read per contact in DamageCoroutine, so it can be set after Init.
    /// </summary>
    [NonSerialized]
    public int NumOfHits = 1;

    [NonSerialized]
    public float DelayBetwHits = 0.05f;

    public Action<UnitEntity> WaveHitsUnit;

    public tk2dSprite WaveSprite;

    private float _radius;
    private bool _castOnAllies;
    private float _fadeOutTime;
    private float _percentOfUnitAtk;

    /// <summary>
    /// Invokes each listener with null when disabled, so subscribers must accept a null unit or
    /// damage object.
    /// </summary>
    private void OnDisable() {
        if (WaveHitsUnit != null) {
            WaveHitsUnit(null);
        }
        if (BeforeFSDamageTarget != null) {
            BeforeFSDamageTarget(this, null, true);
        }
        if (AfterFSDamageTarget != null) {
            AfterFSDamageTarget(this, null, true);
        }
    }

    public virtual void Init(UnitEntity originator, float radius, float fadeOutTime, bool castOnAllies, Color? waveColor = null, float percentOfAtk = 0f) {
        _originator = originator;
        _radius = radius;
        _fadeOutTime = fadeOutTime;
        _castOnAllies = castOnAllies;
        _percentOfUnitAtk = percentOfAtk;

        // The sprite always gets full alpha, while the particle start color keeps the supplied
        // color's alpha.
        if (waveColor.HasValue) {
            Color uiColor = waveColor.Value;
            uiColor.a = 1f;
            WaveSprite.color = uiColor;
            if (ParticleSys != null) {
                ParticleSys.startColor = waveColor.Value;
            }
        } else {
            Color elemColor = UIToastController.Instance.GetElementColor(_originator.AssignedUnitData.Elem);
            elemColor.a = 1f;
            WaveSprite.color = elemColor;
            if (ParticleSys != null) {
                ParticleSys.startColor = UIToastController.Instance.GetElementColor(_originator.AssignedUnitData.Elem);
            }
        }
        
        // Starts at zero scale because the coroutine tweens the scale up to _radius.
        WaveSprite.transform.localScale = Vector3.zero;

        CoreGameFixedUpdateController.Instance.AddFixedEnumerator(EmitWaveCoroutine());
    }

    private IEnumerator EmitWaveCoroutine() {
        Go.to(WaveSprite.transform, _fadeOutTime, new TweenConfig().scale(new Vector3(_radius, _radius, _radius), false).setEaseType(EaseType.QuadOut));
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(WaveSprite.gameObject, _fadeOutTime, WaveSprite.color.a, 0);

        if (ParticleSys != null) {
            ParticleSys.Play();
        }

        float elapsed = 0f;
        // Waits 0.1 s past the tween length so the fade completes before recycling.
        while (elapsed <= _fadeOutTime + 0.1f) {
            yield return null;
            elapsed += Time.fixedDeltaTime;
        }

        ObjectPoolManager.RecycleToPool(this.gameObject);
    }

    private void OnTriggerEnter(Collider other) {
        UnitEntity unit = CoreGameManager.Instance.GetColliderEntityUnit(other);

        if (_castOnAllies) {
            if (unit != null && unit.TeamIndex == _originator.TeamIndex) {
                if (WaveHitsUnit != null) {
                    WaveHitsUnit(unit);
                }
            }
        } else {
            if (unit != null && unit.TeamIndex != _originator.TeamIndex) {
                // A zero or negative damage share turns an enemy contact into a WaveHitsUnit
                // callback instead of damage.
                if (_percentOfUnitAtk > 0) {
                    CoreGameFixedUpdateController.Instance.AddFixedEnumerator(DamageCoroutine(unit));
                } else if (WaveHitsUnit != null) {
                    WaveHitsUnit(unit);
                }
            }
        }

    }

    private IEnumerator DamageCoroutine(UnitEntity unit) {
        
        //we do 300 units hit for player FS, this way the lerp will be longer for bigger creeps
        float lerp = 300f / (unit.transform.position - _originator.transform.position).magnitude;
        // Delivers NumOfHits hits, each followed by a wait of at least DelayBetwHits of fixed
        // time, including after the last; the hooks receive false here, unlike the true passed in
        // OnDisable.
        for (int i = 0; i < NumOfHits; ++i) {
            DamageObject dmgObj = _originator.CreateDamageObj(unit, unit.transform.position, _percentOfUnitAtk * lerp, DamageType.FS);
            if (BeforeFSDamageTarget != null) {
                BeforeFSDamageTarget(this, dmgObj, false);
            }
            _originator.DealDamageToTargetInDmgObj(dmgObj);
            if (AfterFSDamageTarget != null) {
                AfterFSDamageTarget(this, dmgObj, false);
            }
            CreateHitEffect(dmgObj);
            float elapsed = 0f;
            while (elapsed <= DelayBetwHits) {
                yield return null;
                elapsed += Time.fixedDeltaTime;
            }
        }
    }

}
