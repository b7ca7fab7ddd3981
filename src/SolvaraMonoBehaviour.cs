using UnityEngine;

/// <summary>
/// Base of the game's scripts: panels, scroll items and widgets, so that lists such as
/// tk2dUIQuickScrollableArea can hold any of them.
/// </summary>
public class SolvaraMonoBehaviour : MonoBehaviour
{
}
