using UnityEngine;

/// <summary>
/// A coin or gem that pops out of a unit, showing the amount it is worth, and is pooled after
/// Duration.
/// </summary>
public class CurrencyDropEffect : SolvaraMonoBehaviour
{
    public enum CurrencyType
    {
        Coin,
        Gem
    }

    [SerializeField] private tk2dSprite _iconSprite;
    [SerializeField] private tk2dTextMesh _amountTextMesh;
    public float Duration = 1.2f;

    /// <summary>
    /// Jumps from the unit's centre to a random point at radius from it, then floats up.
    /// </summary>
    public void Activate(CurrencyType type, int amount, float radius)
    {
        _iconSprite.SetSprite(type == CurrencyType.Coin ? "coin" : "gem");
        _amountTextMesh.text = "+" + amount;
        Vector2 dir = Random.insideUnitCircle.normalized;
        Vector3 landPos = transform.position + new Vector3(dir.x, dir.y, 0f) * radius;
        Go.to(transform, 0.4f, new TweenConfig().position(landPos).setEaseType(EaseType.QuadOut));
        Go.to(transform, Duration - 0.4f, new TweenConfig().position(landPos + new Vector3(0f, 60f, 0f)).setDelay(0.4f).setEaseType(EaseType.QuadIn));
        ObjectPoolManager.RecycleToPool(gameObject, Duration);
    }
}
