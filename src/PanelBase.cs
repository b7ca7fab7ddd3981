/*
 * Shared base for panels: an abstract show/hide pair, an IsShowing flag that subclasses set, and a
 * back button. It also holds a fixed set of ten slots used by stackable panels.
 */
using UnityEngine;

public static class StackablePanelStacks
{
	public static PanelBase[] Stacks = new PanelBase[10];
}

public abstract class PanelBase : SolvaraMonoBehaviour
{
	[SerializeField]
	protected tk2dUIItem _backBtn = null;

	protected bool _isShowing = false;

	public abstract void AnimateIn(float offset = 0f);
	public abstract void AnimateOut(bool setInactive = true);

	public bool IsShowing
	{
		get
		{
			return _isShowing;
		}
	}

	public tk2dUIItem BackBtn
	{
		get
		{
			return _backBtn;
		}
	}
}
