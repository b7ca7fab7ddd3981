/// <summary>
/// Only the description of the inherited burst changes; damage per enemy is shots × hits × the
/// level-scaled percent, for example 8 × 3 × 0.1 = "240%".
/// </summary>
public class SporeBurstFS : BlazingBurstFS
{
	public override string GetDescription(int skillLvl)
	{
		return "Releases spores into the surrounding air, dealing " + ((float)(this.NumberOfShots * this.NumberOfHitsPerShot) * (this.PercentageOfUnitAttack + this.PercentGainPerLvl * (float)(skillLvl - 1))).ToString("#0.#%") + " of this unit's ATK in damage to each enemy." + ((!this.ActivateOtherFS) ? string.Empty : " Teammates in the radius have their support skills triggered.");
	}
}
