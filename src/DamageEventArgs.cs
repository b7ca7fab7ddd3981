/*
 * Event data for a hit, carrying the opposing entity, the element and the damage amount.
 */
using System;

public class DamageEventArgs : EventArgs
{
    public EntityData Opponent;
	public ElementEnum Element;
	public int Damage;
}
