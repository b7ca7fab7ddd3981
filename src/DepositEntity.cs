using UnityEngine;

/// <summary>
/// A pickup lying on the field (loaded from Resources "deposits/"). The moving unit that touches it
/// calls Activate; each subclass applies its own effect, raised by Boost (item boosts from passive
/// skills add to it before activation, e.g. 0.3 gives 130%). An unused pickup leaves the field
/// after Remaining turns.
/// </summary>
public abstract class DepositEntity : SolvaraMonoBehaviour
{
    /// <summary>
    /// Pickups collected in the current stage; reset when a battle starts.
    /// </summary>
    public static int OneStageMostBoostsCollected;

    /// <summary>
    /// Turns a new pickup stays on the field.
    /// </summary>
    public int Duration = 3;

    [SerializeField] protected Collider _colliderCast;

    [System.NonSerialized] public int Remaining;
    [System.NonSerialized] public float Boost;

    public Collider ColliderCast { get { return _colliderCast; } }

    public void Initialise()
    {
        Remaining = Duration;
        Boost = 0f;
        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += HandleTurnChanged;
    }

    /// <summary>
    /// Applies the pickup to the unit that touched it, then removes it; a used-up pickup does
    /// nothing.
    /// </summary>
    public void Activate(UserUnit unit)
    {
        if (Remaining <= 0)
        {
            return;
        }
        ApplyTo(unit, 1f + Boost);
        OneStageMostBoostsCollected++;
        CleanUp();
    }

    protected abstract void ApplyTo(UserUnit unit, float boostMult);

    public void CleanUp()
    {
        Remaining = 0;
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (CoreGameManager.Reference)
        {
            CoreGameManager.Instance.OnTurnChanged -= HandleTurnChanged;
        }
    }

    private void HandleTurnChanged()
    {
        Remaining--;
        if (Remaining <= 0)
        {
            CleanUp();
        }
    }
}
