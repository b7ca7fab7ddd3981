using UnityEngine;

/// <summary>
/// Base of everything that takes part in a battle: units and friendship-skill entities. Holds the
/// entity's sprite and the UI item that takes presses on it.
/// </summary>
public abstract class GameEntity : SolvaraMonoBehaviour
{
    [SerializeField] protected tk2dSprite _sprite;
    [SerializeField] protected tk2dUIItem _uiItem;

    public tk2dSprite Sprite { get { return _sprite; } }

    /// <summary>
    /// Called by the object pool as the entity goes back to it; whatever it was running stops.
    /// </summary>
    public virtual void OnObjPoolRecycle()
    {
        StopAllCoroutines();
    }
}
