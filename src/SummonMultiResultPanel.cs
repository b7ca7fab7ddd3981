/*
 * Shows the units from a multi-summon as a grid of icons, and marks a unit NEW when it is first
 * recorded as owned. SummonedUnits must be set before AnimateIn. AnimateOut clears it, the icons'
 * unit links and the OK button's handlers.
 */
using UnityEngine;

public class SummonMultiResultPanel : StackablePanel<SummonMultiResultPanel>
{
    public UnitSelectionGridUnitIcon[] UnitIcons;
    public tk2dUIItem OkBtn;

    public UserUnitData[] SummonedUnits { get; set; }

    public override void AnimateIn(float offset = 0)
    {
        base.AnimateIn(offset);
        
        // Removing the handler before adding it keeps a single subscription even if AnimateIn runs
        // twice without an AnimateOut in between.
        OkBtn.OnClick -= HandleOkBtnButtonPressedEvent;
        OkBtn.OnClick += HandleOkBtnButtonPressedEvent;

        for (int i = 0; i < UnitIcons.Length; i++)
        {
            // Icons beyond the summoned count, and icons for null entries, are unlinked and
            // hidden; for example, 10 icons and 3 units leave 7 hidden.
            if (i < SummonedUnits.Length && SummonedUnits[i] != null)
            {
                UnitIcons[i].gameObject.SetActive(true);
                UnitIcons[i].AssociatedPlayerUnitData = SummonedUnits[i];

                tk2dSpriteCollectionData spriteCollection;
                    spriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(SummonedUnits[i].UnitNum);

                UnitIcons[i].Icon.SetSprite(spriteCollection, SummonedUnits[i].UnitNum.ToString());

                // The call records the unit as owned-before, and its true result is shown as NEW,
                // so only the first appearance of a unit number is marked.
                var isNewUnit = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated
                    .AddUnitsOwnBeforeIfNotExist(SummonedUnits[i].UnitNum);
                if (isNewUnit)
                {
                    UnitIcons[i].LowerTextMesh.text = "NEW";
                }
                else
                {
                    UnitIcons[i].LowerTextMesh.text = string.Empty;
                }
            }
            else
            {
                UnitIcons[i].AssociatedPlayerUnitData = null;
                UnitIcons[i].gameObject.SetActive(false);
            }
        }
    }

    public override void AnimateOut(bool setInactive)
    {
        base.AnimateOut(setInactive);

        OkBtn.DeleteOnClickEvents();

        for (int i = 0; i < UnitIcons.Length; i++)
        {
            UnitIcons[i].AssociatedPlayerUnitData = null;
        }

        // Clearing the units means the next AnimateIn needs SummonedUnits set again, because the
        // loop reads its Length.
        SummonedUnits = null;
    }

    void HandleOkBtnButtonPressedEvent()
    {
        AnimateOut(true);
    }
}
