/*
 * Shows a scrollable list of the previous period's top arena rankings. Opening the panel displays
 * it straight away if the ranking list is already cached, and otherwise shows a load spinner and
 * fetches the list, then displays it when the fetch calls back. The scroll area reuses a fixed set
 * of item instances and asks HandleOnUpdateScrollItem to bind a row to one of them. Clicking a row
 * opens ArenaRankedUserDetailPanel with that player's last winning team.
 */
using UnityEngine;
using System;

public class ArenaHallOfFamePanel : NonStackablePanel<ArenaHallOfFamePanel>
{
  [SerializeField]
  private tk2dUIQuickScrollableArea _quickScroll;
  [SerializeField]
  private tk2dSlicedSprite _backgroundFrame;
  [SerializeField]
  private Transform _btmMaskTransform;

  /// <summary>
  /// Keeps the event wiring in AnimateIn to the first opening, so repeated openings don't add
  /// duplicate handlers.
  /// </summary>
  private bool _isInitialised = false;

  public override void AnimateIn(float offset)
  {
    if (!_isInitialised)
    {
      _isInitialised = true;
      _backBtn.OnClick += () => AnimateOut();
      _quickScroll.Initialise();
      _quickScroll.OnUpdateScrollItem += HandleOnUpdateScrollItem;

      for (int i = 0; i < _quickScroll.ScrollListItemInstances.Length; ++i)
      {
        // Each instance gets its click handler once; AttachedPlayer, set per row later, decides
        // what a click shows.
        ArenaHallOfFamePanelScrollItem scrollItem = _quickScroll.ScrollListItemInstances[i] as ArenaHallOfFamePanelScrollItem;
        // scrollItem is declared inside the loop body, so each lambda captures its own item rather
        // than the last one.
        scrollItem.Btn.OnClick += () => HandleScrollItemMainBtnClick(scrollItem);
      }

      // Height over width; on screens taller than 1.75 the visible scroll length grows by 240
      // units, once.
      float screenAR = tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width;
      if (screenAR > 1.75f)
      {
        _quickScroll.ScrollableArea.VisibleAreaLength += 240f;
      }
    }

    if (HandleLoadIfReady())
    {
      base.AnimateIn(0f);
    }
    else
    {
      // Only starts a fetch when nothing is cached; the callback retries the same readiness check
      // that failed here.
      if (SolvaraMonoSingleton<ArenaService>.Instance.ArenaPrevRankingTopList == null)
      {
        SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn(0f);
        SolvaraMonoSingleton<ArenaService>.Instance.GetArenaPrevTopRankings((a) =>
                                                                        {
                                                                          HandleLoadIfReady();
                                                                        });
      }
    }
  }

  /// <summary>
  /// Returns true only when the previous-period list is loaded. In that case it shows the panel,
  /// hides the spinner once TweenDuration has passed, and refreshes the scroll content. The fetch
  /// callback calls it directly, so it must do the full show itself.
  /// </summary>
  bool HandleLoadIfReady()
  {
    if (SolvaraMonoSingleton<ArenaService>.Instance.ArenaPrevRankingTopList != null)
    {
      base.AnimateIn(0f);
      ContinuationManager.Add(TweenDuration, () =>
                              {
                                SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut();
                              });

      _quickScroll.RefreshContent();
      return true;
    }
    else
      return false;
  }

  /// <summary>
  /// Binds one row to a reused item instance. Rows at or past the list length hide the instance, so
  /// a list shorter than the instance count leaves the extra items inactive.
  /// </summary>
  void HandleOnUpdateScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItemBase)
  {
    if (rowIdx == 0)
    {
      // Row 0 resets the content length to the list count, so the scroll range follows the current
      // list size.
      _quickScroll.SetContentLength(SolvaraMonoSingleton<ArenaService>.Instance.ArenaPrevRankingTopList.Count);
    }

    if (rowIdx < SolvaraMonoSingleton<ArenaService>.Instance.ArenaPrevRankingTopList.Count) 
    {
      ArenaHallOfFamerData opponentData = SolvaraMonoSingleton<ArenaService>.Instance.ArenaPrevRankingTopList[rowIdx];
      ArenaHallOfFamePanelScrollItem scrollItem = scrollItemBase as ArenaHallOfFamePanelScrollItem;
      scrollItem.gameObject.SetActive(true);

      scrollItem.AttachedPlayer = opponentData;

      scrollItem.TitleTextMesh.text = Utility.Ordinal(opponentData.Rank);
      scrollItem.NameTextMesh.text = opponentData.Name;
      scrollItem.LeagueIcon.SetSprite("iconLeague" + opponentData.League);
      scrollItem.RatingTextMesh.text = opponentData.Rating.ToString();

      // Each icon slot takes one of three looks. With no team at all it shows "unknown". If the
      // team is shorter than the slot count, or the slot is null, it shows "blank". Otherwise it
      // shows the unit's own sprite.
      for (int i = 0; i < scrollItem.UnitIcons.Length; ++i)
      {
        if(opponentData.LastVictoriousTeam == null)
        {
          tk2dSpriteCollectionData iconSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1);
          scrollItem.UnitIcons[i].IconSprite.SetSprite(iconSpriteCollection, "unknown");
          scrollItem.UnitIcons[i].LevelTextMesh.text = string.Empty;
        }
        else
        {
          // Cleared to null for empty slots so an icon reused from an earlier row keeps no stale
          // unit.
          scrollItem.UnitIcons[i].AssociatedUserUnit = i < opponentData.LastVictoriousTeam.Length ? opponentData.LastVictoriousTeam[i] : null;
          if(i >= opponentData.LastVictoriousTeam.Length ||
             opponentData.LastVictoriousTeam[i] == null)
          {
            tk2dSpriteCollectionData iconSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1);
            scrollItem.UnitIcons[i].IconSprite.SetSprite(iconSpriteCollection, "blank");
            scrollItem.UnitIcons[i].LevelTextMesh.text = string.Empty;
          }
          else
          {
            tk2dSpriteCollectionData iconSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(opponentData.LastVictoriousTeam[i].UnitNum);
            scrollItem.UnitIcons[i].IconSprite.SetSprite(iconSpriteCollection, opponentData.LastVictoriousTeam[i].UnitNum.ToString());
            // Change display to unit lv instead
            UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(opponentData.LastVictoriousTeam[i].UnitNum);
            // The level is derived from the unit's experience using the local unit data's curve
            // and max level, rather than taken from a stored level.
            int curLvl = opponentData.LastVictoriousTeam[i].CalculateCurLvl(unitData.ExpCurve, unitData.MaxLvl);
            scrollItem.UnitIcons[i].LevelTextMesh.text = "Lv " + curLvl;
          }
        }
      }

      // Ranks 1 to 3 get particles and a gold frame. Other ranks stop and clear particles, so an
      // instance reused from a top-3 row shows no leftover effect.
      if (opponentData.Rank <= 3)
      {
        scrollItem.Particle.Play();
        scrollItem.GoldFrame.gameObject.SetActive(true);
      }
      else
      {
        scrollItem.Particle.Stop();
        scrollItem.Particle.Clear();
        scrollItem.GoldFrame.gameObject.SetActive(false);
      }
    }
    else
    {
      scrollItemBase.gameObject.SetActive(false);
    }
  }

  void HandleScrollItemMainBtnClick(ArenaHallOfFamePanelScrollItem scrollItem)
  {
    // Rows with no recorded team, the ones drawn with "unknown" icons, ignore clicks.
    if (scrollItem.AttachedPlayer.LastVictoriousTeam == null)
    {
      return;
    }
    // Name and units must be set before AnimateIn, because the detail panel reads both inside
    // AnimateIn.
    SolvaraMonoSingletonPanel<ArenaRankedUserDetailPanel>.Instance.NameToDisplay = scrollItem.AttachedPlayer.Name;
    SolvaraMonoSingletonPanel<ArenaRankedUserDetailPanel>.Instance.UnitsToDisplay = scrollItem.AttachedPlayer.LastVictoriousTeam;
    SolvaraMonoSingletonPanel<ArenaRankedUserDetailPanel>.Instance.AnimateIn(0f);
  }
}
