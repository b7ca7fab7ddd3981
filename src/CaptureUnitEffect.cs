using UnityEngine;

/// <summary>
/// Shown where a creep is captured: a capsule whose sprite follows the captured unit's rarity
/// ("captureRarity1".."captureRarity5") pops up to the creep's size, floats up and is pooled.
/// </summary>
public class CaptureUnitEffect : SolvaraMonoBehaviour
{
    [SerializeField] private tk2dSprite _capsuleSprite;
    [SerializeField] private ParticleSystem _particleSys;
    public float Duration = 1.5f;

    public void Activate(int rarity, float radius)
    {
        _capsuleSprite.SetSprite("captureRarity" + Mathf.Clamp(rarity, 1, 5));
        _capsuleSprite.scale = Vector3.zero;
        // The capsule grows to the creep's radius, then rises one radius while the particles play.
        Go.to(_capsuleSprite, 0.3f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(Vector3.one * (radius / 50f))).setEaseType(EaseType.BackOut));
        Go.to(transform, Duration, new TweenConfig().position(new Vector3(0f, radius, 0f), true).setEaseType(EaseType.QuadIn));
        if (_particleSys != null) _particleSys.Play();
        ObjectPoolManager.RecycleToPool(gameObject, Duration);
    }
}
