/// <summary>
/// Base of pooled visual effects: Activate starts the effect and Deactivate ends it and sends it
/// back to the pool.
/// </summary>
public abstract class BaseAnimationEffect : SolvaraMonoBehaviour
{
    public abstract void Activate();

    public abstract void Deactivate();
}
