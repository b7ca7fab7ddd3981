/*
 * Tints a goo sprite and its particles to the originator's element and forwards trigger enter and
 * exit events to caller-supplied actions. It lasts as long as its originator: Init subscribes to
 * the originator's OnDeath, and the handler fades the sprite out and returns the object to the
 * pool.
 */
using System;
using UnityEngine;

public class GooEntity : FriendshipSkillEntity
{
    public Action<Collider> TriggerEnterAction;
    public Action<Collider> TriggerExitAction;

    public virtual void Init(UnitEntity originator)
    {
        _originator = originator;
        Sprite.color = SolvaraMonoSingleton<UIToastController>.Instance.GetElementColor(_originator.AssignedUnitData.Elem);
        if (ParticleSys != null) {
            ParticleSys.startColor = Sprite.color;
            ParticleSys.Play();
        }
        _originator.OnDeath+=HandleOnDeath;
    }

    private void HandleOnDeath(UnitEntity unit)
    {   
        // Unsubscribes first so that a pooled object reused with another originator does not react
        // to this one's death.
        _originator.OnDeath-=HandleOnDeath;
        Color toColor = Sprite.color;
        toColor.a = 0;
        if (ParticleSys != null) {
            ParticleSys.Stop();
        }
        Go.to(Sprite, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(toColor)).setEaseType(EaseType.QuadOut));
        ObjectPoolManager.RecycleToPool(gameObject, 0.5f);
    }

    void OnTriggerEnter(Collider other)
    {
        // Enter events are dropped while the physics-ignore frame is the current fixed frame or a
        // later one, and while the originator is dead.
        if (SolvaraMonoSingleton<CoreGameManager>.Instance.PhysicsIgnoreFrame >= SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.FrameCount)
        {
            return;
        }
        if (_originator && _originator.CurHp <= 0)
        {
            return;
        }
        if (TriggerEnterAction != null) {
            TriggerEnterAction(other);
        }
    }

    void OnTriggerExit(Collider other)
    {
        if (SolvaraMonoSingleton<CoreGameManager>.Instance.PhysicsIgnoreFrame == Time.frameCount)
        {
            return;
        }
        if (TriggerExitAction != null) {
            TriggerExitAction(other);
        }
    }
}
