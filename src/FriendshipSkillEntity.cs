using System;
using UnityEngine;

// Token: 0x0200098D RID: 2445
public class FriendshipSkillEntity : GameEntity
{
	// Token: 0x06005CD0 RID: 23760 RVA: 0x00430F29 File Offset: 0x0042F129
	protected void CreateHitEffect(DamageObject dmgObj)
	{
		// Passes 100 as the second argument for every friendship-skill hit.
		SolvaraMonoSingleton<UIToastController>.Instance.CreateHitEffect(dmgObj, 100f);
	}

	// Token: 0x06005CD1 RID: 23761 RVA: 0x00430F3B File Offset: 0x0042F13B
	public override void OnObjPoolRecycle()
	{
		// Listeners run before the base recycle, while the entity's state is still intact.
		if (this.OnCleanUp != null)
		{
			this.OnCleanUp(this);
		}
		base.OnObjPoolRecycle();
	}

	// Token: 0x0400501F RID: 20511
	public ParticleSystem ParticleSys;

	// Token: 0x04005020 RID: 20512
	protected UnitEntity _originator;

	// Token: 0x04005021 RID: 20513
	public Action<FriendshipSkillEntity, UnitEntity> FindUnitsInFS;

	// Token: 0x04005022 RID: 20514
	public Action<FriendshipSkillEntity, DamageObject, bool> BeforeFSDamageTarget;

	// Token: 0x04005023 RID: 20515
	public Action<FriendshipSkillEntity, DamageObject, bool> AfterFSDamageTarget;

	// Token: 0x04005024 RID: 20516
	public Action<FriendshipSkillEntity> OnCleanUp;
}
