/*
 * Makes a creep stronger while its HP is below a fixed fraction. At the end of each of its turns,
 * it applies a one-turn modifier status, and the first time it also spawns an enrage visual effect
 * from a pool.
 */
using UnityEngine;

public class EnragePS : PassiveSkillBase {
    [BitMask(typeof(ModifierTypeEnum))]
    public ModifierTypeEnum Modifiers;
    public float PercentHpToActivate;
    public float BasePercentBonus;
    public float PercentGainPerLvl = 0.1f;
    public EnrageEffect EnrageEffectPrefab;

    private bool _activated;
    private EnrageEffect _enrageEffect;

    public override string GetDescription(int skillLvl) {
        return ModifierTypeHelper.ToString(this.Modifiers) + " is increased by " + (this.BasePercentBonus + this.PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " when it's HP is below " + (this.PercentHpToActivate).ToString("#0.#%") + ".";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl) {
        base.Init(unitEntity, skillLvl);
        this._activated = false;
        // The pool is created before the creep check, so non-creep units create it too.
        ObjectPoolManager.CreatePool(this.EnrageEffectPrefab.gameObject, 1);
        if (unitEntity as CreepUnit == null)
            return;
        this._unitEntity.AfterTurnEnds += a => {
            if (1f * unitEntity.CurHp / unitEntity.TotalHp < this.PercentHpToActivate) {
                // _activated is reset only in Init, so the effect spawns once even if HP later
                // recovers and drops again.
                if (!this._activated) {
                    GameObject go = ObjectPoolManager.InstantiateGO(this.EnrageEffectPrefab.gameObject);
                    this._enrageEffect = go.GetComponent<EnrageEffect>();
                    this._enrageEffect.CasterUnit = this._unitEntity;
                    this._enrageEffect.Activate();
                    this._activated = true;
                }
                // Renewed with duration 1 on each turn that HP stays low; the threshold itself
                // does not scale with level.
                ModifierTypeHelper.SetStatusOnTarget(unitEntity, this.Modifiers, unitEntity, this.name, this.BasePercentBonus + this.PercentGainPerLvl * (this._skillLvl - 1), 1);
            }
        };
    }
}
