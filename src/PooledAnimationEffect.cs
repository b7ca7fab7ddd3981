/*
 * Effect that returns itself to the object pool Duration seconds after activation, or at once when
 * Deactivate is called.
 */
using UnityEngine;
using System.Collections;

public class PooledAnimationEffect : BaseAnimationEffect
{
    public float Duration = 1f;

    public override void Activate()
    {
        StartCoroutine(RecycleToPoolCoroutine());
    }

    public override void Deactivate()
    {
        ObjectPoolManager.RecycleToPool(gameObject);
    }

    IEnumerator RecycleToPoolCoroutine()
    {
        yield return new WaitForSeconds(Duration);

        Deactivate();
    }
}
