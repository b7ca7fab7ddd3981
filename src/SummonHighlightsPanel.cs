/*
 * Shows a scrollable list of highlighted premium-summon units. If UnitDataService has not loaded
 * the highlight list yet, it fetches the list first. AnimateIn either calls AnimateInWhenReady at
 * once or defers it to the fetch callback, and the panel appears only when that callback reports
 * true. The first ready call wires the back button, the row update callback and each row's info
 * button. Every call then refreshes the list, sized to the current highlight count.
 * HandleOnUpdateScrollItem fills one pooled row per index, and AnimateOut stops every row's
 * particles before the base animation runs.
 */
using UnityEngine;

public class SummonHighlightsPanel : NonStackablePanel<SummonHighlightsPanel>
{
    [SerializeField]
    tk2dUIQuickScrollableArea _quickScroll;

    /// <summary>
    /// Set on the first AnimateInWhenReady so handlers are subscribed only once; without it, every
    /// reopen would add another copy of each click and row handler.
    /// </summary>
    bool _isInitialised = false;

    public override void AnimateIn(float offset = 0)
    {
        // A null list means the highlights have not been fetched, so the panel waits for the
        // callback. A false result leaves the panel hidden.
        if(SolvaraMonoSingleton<UnitDataService>.Instance.PremiumGachaHighlights == null)
        {
            SolvaraMonoSingleton<UnitDataService>.Instance.GetSummonShopHighlights((obj) =>
                {
                    if(obj)
                        AnimateInWhenReady(offset);
                });
        }
        else
        {
            AnimateInWhenReady(offset);
        }
    }

    public override void AnimateOut(bool setInactiveAfterAnimateOut)
    {
        // Each pooled row is cast and used without a null check, so this loop relies on every pool
        // instance being a SummonHighlightsPanelScrollItem.
        for(int i = 0; i < _quickScroll.ScrollListItemInstances.Length; i++)
        {
            SummonHighlightsPanelScrollItem scrollItem = _quickScroll.ScrollListItemInstances[i] as SummonHighlightsPanelScrollItem;
            scrollItem.ShinyParticles.Stop();
        }
        base.AnimateOut(setInactiveAfterAnimateOut);
    }

    void AnimateInWhenReady(float offset)
    {
        base.AnimateIn(offset);
        if (!_isInitialised)
        {
            _isInitialised = true;
            _backBtn.OnClick += HandleBackBtnOnClick;

            _quickScroll.OnUpdateScrollItem += HandleOnUpdateScrollItem;
            // Initialise runs after the row callback is attached, so any row updates it raises go
            // through HandleOnUpdateScrollItem. The instance loop below reads the pool it creates.
            _quickScroll.Initialise();

            for (int i = 0; i < _quickScroll.ScrollListItemInstances.Length; i++)
            {
                SummonHighlightsPanelScrollItem scrollItem = _quickScroll.ScrollListItemInstances[i] as SummonHighlightsPanelScrollItem;
                // The lambda captures the loop-local scrollItem, so each button reports its own
                // row. AssociatedUnitData is read at click time, so it gives whatever unit the
                // recycled row currently shows.
                scrollItem.MoreInfoBtn.OnClick += () => HandleMoreInfoBtnClicked(scrollItem);
            }

            // On screens more than 1.75 times taller than wide, the visible scroll length grows by
            // 255, once. For example, 1920 by 1080 gives about 1.78 and qualifies.
            if(tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
            {
                _quickScroll.ScrollableArea.VisibleAreaLength += 255;
            }
        }

        // The content length is set from the current highlight count on every opening, so a list
        // that changed in size between openings is resized.
        _quickScroll.RefreshContent(true);
        _quickScroll.SetContentLength(SolvaraMonoSingleton<UnitDataService>.Instance.PremiumGachaHighlights.Count);
    }

    void HandleBackBtnOnClick()
    {
        SolvaraMonoSingletonPanel<SummonPanel>.Instance.AnimateIn(0);
    }

    void HandleMoreInfoBtnClicked(SummonHighlightsPanelScrollItem scrollItem)
    {
        // Builds a temporary UserUnitData for this row's unit with fixed experience values. It
        // shows that unit in virtual-unit mode and makes this panel the description panel's back
        // target.
        SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowVirtualUnit;
        SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.UserUnitToShow = new UserUnitData
            {
                UnitNum = scrollItem.AssociatedUnitData.Id,
                Exp = int.MaxValue,
                FSExp = 4,
                SSExp = 4,
                PS1Exp = 4,
                PS2Exp = 4,
                PS3Exp = 4
            };
        SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.AnimateIn(0);
        SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = this;
    }

    void HandleOnUpdateScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItemBase)
    {
        // Row indices at or past the highlight count have no data, and the else branch hides them;
        // for example, 3 highlights leave row 3 and above hidden.
        if (rowIdx < SolvaraMonoSingleton<UnitDataService>.Instance.PremiumGachaHighlights.Count)
        {
            scrollItemBase.gameObject.SetActive(true);

            SummonHighlightsData summonData = SolvaraMonoSingleton<UnitDataService>.Instance.PremiumGachaHighlights[rowIdx];
            SummonHighlightsPanelScrollItem scrollItem = scrollItemBase as SummonHighlightsPanelScrollItem;

            UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(summonData.UnitNum);
            // A highlight whose unit number has no local unit data hides the whole row instead of
            // showing partial content.
            if(unitData == null)
            {
                scrollItem.gameObject.SetActive(false);
            }
            else
            {
                scrollItem.AssociatedUnitData = unitData;

                scrollItem.NameTextmesh.text = unitData.Name;

                // Stats are drawn for the Balance attribute at the unit's maximum level, with zero
                // for every remaining argument.
                scrollItem.StatsPane.UpdateUI(unitData, AttributeTypeEnum.Balance, unitData.MaxLvl, 0, 0, 0, 0, 0);

                tk2dSpriteCollectionData spriteCollection = null;
                    spriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance
                    .GetPortraitSpriteCollectionByUnit(summonData.UnitNum);
                
                if(spriteCollection != null)
                {
                    //Unit sprite
                    scrollItem.UnitSprite.gameObject.SetActive(true);
                    scrollItem.UnitSprite.SetSprite(spriteCollection, summonData.UnitNum.ToString());

                    scrollItem.UnitSpriteShadow.gameObject.SetActive(true);
                    Vector3 scale = scrollItem.UnitSpriteShadow.scale;
                    // Widens the shadow to 1.1 times the ratio of the unit sprite's second bounds
                    // entry to the shadow's. For example, 200 over 100 gives an x scale of 2.2.
                    scale.x = scrollItem.UnitSprite.CurrentSprite.boundsData[1].x / scrollItem.UnitSpriteShadow.CurrentSprite.boundsData[1].x *
                        1.1f;
                    scrollItem.UnitSpriteShadow.scale = scale;
                }
                else
                {
                    // Both sprites are hidden when no portrait collection exists, because a
                    // recycled row might still show a previous unit's portrait.
                    scrollItem.UnitSprite.gameObject.SetActive(false);
                    scrollItem.UnitSpriteShadow.gameObject.SetActive(false);
                }

                // Lights the first Rarity stars and hides the rest; for example, Rarity 3 turns on
                // stars 0 to 2.
                for(int i = 0; i < scrollItem.RarityStarsGO.Length; i++)
                {
                    scrollItem.RarityStarsGO[i].SetActive(i < unitData.Rarity);
                }

                // Particles play only for rarity 5 and above. Otherwise they are stopped, because
                // a recycled row may still be playing them for an earlier unit.
                if(unitData.Rarity > 4)
                {
                    scrollItem.ShinyParticles.gameObject.SetActive(true);
                    scrollItem.ShinyParticles.Play();
                }
                else
                {
                    scrollItem.ShinyParticles.gameObject.SetActive(false);
                    scrollItem.ShinyParticles.Stop();
                }

                // The banner is shown or hidden on every update, so a recycled row never keeps the
                // previous highlight's banner.
                scrollItem.IncreasedRatesBanner.gameObject.SetActive(summonData.IncreasedRates);
            }
        }
        else
        {
            scrollItemBase.gameObject.SetActive(false);
        }
    }
}
