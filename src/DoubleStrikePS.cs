
/// <summary>
/// On each collision with an enemy unit, rolls a chance on a 0–100 scale divided by 100; 20 plus 3
/// per level above 1 gives 0.26 at level 3. On success, it deals an extra Strike damage object at
/// multiplier 1 from the closest point on the unit's collider bounds, with a toast raised 10 units
/// above that point.
/// </summary>
public class DoubleStrikePS : PassiveSkillBase {
	public float PercentChance = 20f;
	public float ChanceGain = 3f;

	private UnityRandom _random;

	public override string GetDescription(int skillLvl) {
		return ((this.PercentChance + this.ChanceGain * (skillLvl - 1)) / 100f).ToString("#0.#%") + " chance of landing a successive hit when striking an enemy.";
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		this._random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
		unitEntity.CollidedWithEnemyUnit += obj => {
			if (this._random.Range(0f, 1f) < (this.PercentChance + this.ChanceGain * (skillLvl - 1)) / 100f) {
                var contactPt = unitEntity.collider.ClosestPointOnBounds(obj.transform.position);
                var dmgObj = unitEntity.CreateDamageObj(obj, contactPt, 1f, DamageType.Strike);
				obj.TakeDamage(dmgObj);
                contactPt.y += 10f;
                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(contactPt, "DOUBLE STRIKE", SolvaraColor.Red, SolvaraColor.Red, 0.75f);
			}
		};
	}
}
