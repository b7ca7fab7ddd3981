using UnityEngine;

// Token: 0x0200098C RID: 2444
public class EnergyNovaFS : FriendshipSkillBase
{
	// Token: 0x06005CCB RID: 23755 RVA: 0x00430D9F File Offset: 0x0042EF9F
	public override string GetDescription(int skillLvl)
	{
		// Gives the peak damage at the given level; falloff with distance is left to the wave
		// projectile.
		return "Releases a wave of energy which deals up to " + (this.PercentageOfUnitAttack + this.PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " of this unit's ATK in damage to surrounding enemies. Damage diminishes over longer distances.";
	}

	// Token: 0x17000F19 RID: 3865
	// (get) Token: 0x06005CCC RID: 23756 RVA: 0x00430DD5 File Offset: 0x0042EFD5
	public override bool IsActive
	{
		get
		{
			// Active for a fixed one second after firing, whatever the wave itself is still doing.
			return Time.time < this._activeTillTime;
		}
	}

	// Token: 0x06005CCD RID: 23757 RVA: 0x00430DE4 File Offset: 0x0042EFE4
	public override void Activate()
	{
		base.Activate();
		this._activeTillTime = Time.time + 1f;
		if (this.ActivateSkillSfx != null)
		{
			tk2dUIAudioManager.Instance.Play(this.ActivateSkillSfx);
		}
		this.waveGO = ObjectPoolManager.InstantiateGO(this.WaveProjectilePrefab.gameObject, this._unitEntity.transform.position, Quaternion.identity);
		WaveProjectileEntity waveProjectileEntity = this.waveGO.GetComponent<WaveProjectileEntity>();
		if (this.OnInitialiseFSProjectile != null)
		{
			this.OnInitialiseFSProjectile(waveProjectileEntity);
		}
		waveProjectileEntity.NumOfHits = this.NumberOfHits;
		waveProjectileEntity.DelayBetwHits = this.DelayBetweenHits;
		// Damage percent uses the level the skill was initialised with, not a level passed in.
		waveProjectileEntity.Init(this._unitEntity, 28f, 1f, false, null, this.PercentageOfUnitAttack + this.PercentGainPerLvl * (float)(this._skillLvl - 1));
	}

	// Token: 0x06005CCE RID: 23758 RVA: 0x00430F02 File Offset: 0x0042F102
	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		// Pre-warms five pooled waves so firing needn't instantiate.
		ObjectPoolManager.CreatePool(this.WaveProjectilePrefab.gameObject, 5, false);
	}

	// Token: 0x04005017 RID: 20503
	public float PercentageOfUnitAttack;

	// Token: 0x04005018 RID: 20504
	public float PercentGainPerLvl;

	// Token: 0x04005019 RID: 20505
	public WaveProjectileEntity WaveProjectilePrefab;

	// Token: 0x0400501A RID: 20506
	public int NumberOfHits;

	// Token: 0x0400501B RID: 20507
	public float DelayBetweenHits = 0.05f;

	// Token: 0x0400501C RID: 20508
	private GameObject waveGO;

	// Token: 0x0400501D RID: 20509
	private float _activeTillTime;
}
