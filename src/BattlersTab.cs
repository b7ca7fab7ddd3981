/*
 * Runs the arena opponents tab. Initialise sets up its handlers once and, on every call, redraws
 * the victory aura count, scrolls the list back to the top with one row per entry in
 * ArenaService.OpponentList, and starts a countdown coroutine. The scroll area calls
 * HandleOnUpdateArenaOpponentsScrollItem to fill each visible pooled row from the opponent at that
 * index. A row's battle button hands that row's opponent to PreBattlePanel. The refresh button
 * asks ArenaService for a new list when the user has at least one arena ticket, and otherwise
 * opens the ShopPanel ticket flow.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class BattlersTab : SolvaraMonoBehaviour
{
	[SerializeField]
	private GameObject _victoryAuraRootGO = null;
	[SerializeField]
	private tk2dTextMesh _victoryAuraCountTextmesh = null;
	[SerializeField]
	private tk2dSprite _victoryAuraCountBacking = null;
	[SerializeField]
	private tk2dUIItem _victoryAuraViewMoreBtn = null;
	[SerializeField]
	private GameObject _victoryAuraBonusesRootGO = null;
	[SerializeField]
	private tk2dSlicedSprite _bonusBg = null;
	[SerializeField]
	private GameObject _victoryAuraDetailsGO = null;
	[SerializeField]
	private GameObject _victoryAuraDetailsArabicGO = null;
	[SerializeField]
	private tk2dUIItem _victoryAuraBonusesCloseBtn = null;
	[SerializeField]
	private tk2dTextMesh _victoryAuraBonusesTimeTextmesh = null;
	[SerializeField]
	private tk2dTextMesh[] _victoryAuraBonusesInfoTitleTextmesh = null;
	[SerializeField]
	private tk2dTextMesh _permannentLvlBonusTextmesh = null;
	/// <summary>
	/// Taken from the first bonus title mesh on the first Initialise, and used to restore every
	/// title that is not highlighted.
	/// </summary>
	private Color _victoryInfoTitleDefaultColor2;
	[SerializeField]
	private GameObject _emptyListTitleGO = null;
	[SerializeField]
	private Transform _emptyListHandSpriteTransform = null;
	[SerializeField]
	private tk2dUIItem _refreshBtn = null;
	[SerializeField]
	private tk2dUIQuickScrollableArea _arenaOpponentsScrollableArea = null;
	private bool _isInitialised = false;
	/// <summary>
	/// Label colours for the battle button: this one for a defeated opponent ("K.O."), the next for
	/// one still to fight ("BATTLE!").
	/// </summary>
	private static Color _ongoingTextColor = new Color(1f, 0.8f, 0.42f, 0.68f);
	private static Color _collectTextColor = new Color(1f, 1f, 0.35f, 1f);
	
	/// <summary>
	/// Meant to be called each time the tab is shown. The guarded block subscribes handlers only
	/// once, so repeat calls add no extra handlers. It needs at least one entry in
	/// _victoryAuraBonusesInfoTitleTextmesh.
	/// </summary>
	public void Initialise()
	{
		if (!_isInitialised)
		{
			_isInitialised = true;
			_victoryInfoTitleDefaultColor2 = _victoryAuraBonusesInfoTitleTextmesh[0].color2;
			_arenaOpponentsScrollableArea.Initialise();
			// Add an event to BATTLE! btn
			for (int i = 0; i < _arenaOpponentsScrollableArea.ScrollListItemInstances.Length; i++)
			{
				// scrollItem is declared inside the loop, so each lambda captures its own row
				// rather than the last one.
				ArenaPanelBattlerScrollItem scrollItem = _arenaOpponentsScrollableArea.ScrollListItemInstances[i] as ArenaPanelBattlerScrollItem;
				scrollItem.BattleBtn.OnClick += () =>
				{
					HandleBattleBtnClicked(scrollItem);
				};
				// Rows stay hidden until the update callback fills them with an opponent.
				scrollItem.gameObject.SetActive(false);
			}
			// On tall screens the list shows more rows. For example, a 1080x2160 screen gives
			// 2160/1080 = 2.0, which is above 1.75, so the visible length grows by 240.
			if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
			{
				_arenaOpponentsScrollableArea.ScrollableArea.VisibleAreaLength += 240;
			}
			_arenaOpponentsScrollableArea.OnUpdateScrollItem += HandleOnUpdateArenaOpponentsScrollItem;

			_refreshBtn.OnClick += HandleRefreshOnClick;

			_victoryAuraViewMoreBtn.OnClick += () =>
			{
				_victoryAuraBonusesRootGO.SetActive(true);
				// Arabic uses a wider background (970) and its own details object. English and
				// every other language share the 900-wide layout.
				switch (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage)
				{
					case Language.Arabic:
						_bonusBg.dimensions = new Vector2(970, 890);
						_victoryAuraDetailsGO.SetActive(false);
						_victoryAuraDetailsArabicGO.SetActive(true);
						break;
					case Language.English:
						_bonusBg.dimensions = new Vector2(900, 890);
						_victoryAuraDetailsGO.SetActive(true);
						_victoryAuraDetailsArabicGO.SetActive(false);
						break;
					default:
						_bonusBg.dimensions = new Vector2(900, 890);
						_victoryAuraDetailsGO.SetActive(true);
						_victoryAuraDetailsArabicGO.SetActive(false);
					break;
				}
			
				// Highlight the current victory aura bonus
				int myVictoryAura = SolvaraMonoSingleton<ArenaService>.Instance.MyVictoryAura;
				for (int i = 0; i < _victoryAuraBonusesInfoTitleTextmesh.Length; i++)
				{
					// The title at index aura-1 is highlighted, so aura 0 highlights none and aura
					// 3 highlights index 2. From aura 5 upward the last title is also highlighted.
					// That keeps a highlight on the last title even when aura-1 is past the end of
					// the array, as with aura 7.
					if (i == myVictoryAura - 1 || (i == _victoryAuraBonusesInfoTitleTextmesh.Length - 1 && myVictoryAura >= 5))
					{
						_victoryAuraBonusesInfoTitleTextmesh[i].color2 = Color.red;
					}
					else
					{
						_victoryAuraBonusesInfoTitleTextmesh[i].color2 = _victoryInfoTitleDefaultColor2;
					}
				}

				//Calculate permanent bonus based on service
				_permannentLvlBonusTextmesh.text ="+" + SolvaraMonoSingleton<ArenaService>.Instance.CalBonusHpMultiplier(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.CalculateCurLvl()).ToString("00%") + " HP";
			};
			_victoryAuraBonusesCloseBtn.OnClick += () =>
			{
				_victoryAuraBonusesRootGO.SetActive(false);
			};
			
			// If there's no available opponents, play the tap hand tutorial anim
			if (SolvaraMonoSingleton<ArenaService>.Instance.OpponentList.Count <= 0)
			{
				Go.to(_emptyListHandSpriteTransform, 0.7f, new TweenConfig()
				      .localPosition(new Vector3(10, -10), true)
				      .setEaseType(EaseType.SineInOut)
				      .setIterations(-1, LoopType.PingPong));
			}
		}
		
		// Set everything, whether initialised or not, on Panel Proc
		int myCurVictoryAura = Mathf.Max(0, SolvaraMonoSingleton<ArenaService>.Instance.MyVictoryAura);
		_victoryAuraCountTextmesh.text = myCurVictoryAura.ToString();
		_victoryAuraCountBacking.SetSprite("iconVictoryAura" + myCurVictoryAura.ToString());		
		
		// Scrolls to the top without raising scroll events, then rebuilds the rows and sizes the
		// list to the current opponent count.
		_arenaOpponentsScrollableArea.ScrollableArea.SetScrollPercentWithoutEvent(0);
		_arenaOpponentsScrollableArea.RefreshContent(true);
		_arenaOpponentsScrollableArea.SetContentLength(SolvaraMonoSingleton<ArenaService>.Instance.OpponentList.Count);	
		if (SolvaraMonoSingleton<ArenaService>.Instance.OpponentList.Count <= 0)
		{
			_emptyListTitleGO.SetActive(true);
		}
		else
		{
			_emptyListTitleGO.SetActive(false);
		}
		// The bonuses popup always starts closed when the tab is shown.
		_victoryAuraBonusesRootGO.SetActive(false);
		StartCoroutine(TimersCoroutine());
	}
	
	/// <summary>
	/// Runs every half second while ArenaPanel is showing and this component is enabled. Each pass
	/// recomputes the time left as expiry minus server time, clamped at 0.
	/// </summary>
	private IEnumerator TimersCoroutine()
	{
		while (SolvaraMonoSingletonPanel<ArenaPanel>.Instance.IsShowing && this.enabled)
		{
			int secsLeft = SolvaraMonoSingleton<PersistentDataController>.Instance.User.ArenaVictoryAuraExpiry - SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
			secsLeft = Mathf.Max(secsLeft, 0);
			// Once the aura has expired, the count shown falls back to 0 even though the stored
			// aura value is not changed.
			if (secsLeft <= 0)
			{
				// Expired, clear the displayed victory aura
				_victoryAuraCountTextmesh.text = 0.ToString();
				_victoryAuraCountBacking.SetSprite("iconVictoryAura0");
			}
			
			// Splits the time into minutes and seconds. For example, 125 seconds gives minsLeft 2
			// and secsLeft 5, shown as "2:05".
			int minsLeft = secsLeft / 60;
			secsLeft -= minsLeft * 60;
			_victoryAuraBonusesTimeTextmesh.text = "Time Remaining: " + minsLeft + ":" + secsLeft.ToString("00");	
			yield return new WaitForSeconds(0.5f);
		}
	}
	
	/// <summary>
	/// The list is rebuilt only inside the ArenaService callback, and the spinner is hidden there
	/// too, after the new data has arrived.
	/// </summary>
	private void HandleRefreshOnClick()
	{
		// If have enough arena tickets, refresh opponents list; Otherwise, Show the purchase tickets panel
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.ArenaTickets > 0)
		{
			SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn(0f, 20f);	
			SolvaraMonoSingleton<ArenaService>.Instance.GetArenaOpponents(true, () => 
			{
				_arenaOpponentsScrollableArea.ScrollableArea.SetScrollPercentWithoutEvent(0);
				_arenaOpponentsScrollableArea.RefreshContent(true);
				_arenaOpponentsScrollableArea.SetContentLength(SolvaraMonoSingleton<ArenaService>.Instance.OpponentList.Count);	
				_emptyListTitleGO.SetActive(false);
				SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut();	
			});
		}
		else
		{
			SolvaraMonoSingletonPanel<ShopPanel>.Instance.HandleBuyArenaTixOnClick();
		}
	}
	
	/// <summary>
	/// Row indexes at or past the opponent count hide their pooled row. The opponent's League is
	/// also used as an index into ArenaWeeklyRewardsList, so it must be inside that list's range.
	/// </summary>
	private void HandleOnUpdateArenaOpponentsScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
	{
		List<ArenaOpponentData> opponentsList = SolvaraMonoSingleton<ArenaService>.Instance.OpponentList;
		if (rowIdx < opponentsList.Count)
		{
			ArenaOpponentData opponent = opponentsList[rowIdx];
			int opponentLeague = opponent.League;
			ArenaPanelBattlerScrollItem item = scrollItem as ArenaPanelBattlerScrollItem;
			item.gameObject.SetActive(true);
			item.AttachedOpponent = opponent;
			item.NameTextMesh.text = opponent.Name;
			item.LvlNWinsTextMesh.text = "Lv " + opponent.CalculateCurLvl() + " / " + opponent.ArenaWins.ToString("n0") + " Wins";
			item.LeagueIcon.SetSprite("iconLeague" + opponentLeague);
			item.RatingTextMesh.text = opponent.Rating.ToString();
			item.StaminaEarnTextMesh.text = "+" + SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[opponentLeague].MatchWonCoins;
			// Valor shown is the league's match-won valor plus 1 when an unexpired aura is 5 or
			// more.
			item.ArenaRewardPtEarnTextMesh.text = "+" + (SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[opponentLeague].MatchWonValor + CalculateValorGainFromAura());

			for (int i = 0; i < item.UnitIcons.Length; i++)
			{
				// Slots past the defense team's length, and null team entries, get no unit and
				// show the "blank" sprite from unit 1's icon collection with no level text.
				item.UnitIcons[i].AssociatedUserUnit = i < opponent.ArenaDefenseTeam.Length ? opponent.ArenaDefenseTeam[i] : null;
				if (i >= opponent.ArenaDefenseTeam.Length || opponent.ArenaDefenseTeam[i] == null)
				{
					// Show blank
					tk2dSpriteCollectionData coll = DynamicAssetsManager.Instance.GetIconSpriteCollectionByUnit(1);
					item.UnitIcons[i].IconSprite.SetSprite(coll, "blank");
					item.UnitIcons[i].LevelTextMesh.text = string.Empty;
				}
				else
				{
					tk2dSpriteCollectionData coll = DynamicAssetsManager.Instance.GetIconSpriteCollectionByUnit(opponent.ArenaDefenseTeam[i].UnitNum);
					item.UnitIcons[i].IconSprite.SetSprite(coll, opponent.ArenaDefenseTeam[i].UnitNum.ToString());
					UnitData localUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(opponent.ArenaDefenseTeam[i].UnitNum);
					// The level is computed from the local game data's experience curve and max
					// level for that unit number.
					int unitLvl = opponent.ArenaDefenseTeam[i].CalculateCurLvl(localUnitData.ExpCurve, localUnitData.MaxLvl);
					item.UnitIcons[i].LevelTextMesh.text = "Lv " + unitLvl;
				}
			}
			
			// Defeated opponents get a disabled button with the "K.O." label at 0.67 alpha. The
			// others get "BATTLE!" at full alpha.
			item.BattleBtn.enabled = !opponent.Defeated;
			if (opponent.Defeated)
			{
				item.BattleBtnTextmesh.text = "K.O.";
				item.BattleBtnTextmesh.color = _ongoingTextColor;
				SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(item.BattleBtn.gameObject, 0, 0.67f, null, 0f, true);
			}
			else
			{
				item.BattleBtnTextmesh.text = "BATTLE!";
				item.BattleBtnTextmesh.color = _collectTextColor;
				SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(item.BattleBtn.gameObject, 0, 1, null, 0f, true);
			}
		}
		else
		{
			scrollItem.gameObject.SetActive(false);
		}
	}
	
	/// <summary>
	/// Sets PreBattlePanel to arena team selection with this row's opponent and no friend before
	/// showing it.
	/// </summary>
	private void HandleBattleBtnClicked(ArenaPanelBattlerScrollItem item)
	{
		SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.ArenaOpponent = item.AttachedOpponent;
		SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.PanelState = PreBattlePanel.State.SelectingArenaTeam;
		SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.FriendToBring = null;
		SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.AnimateIn();
	}
	
	/// <summary>
	/// Returns 1 only while the aura's expiry is later than server time and the user's aura is at
	/// least 3; otherwise it returns 0.
	/// </summary>
	private int CalculateStaminaGainFromAura()
	{
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.ArenaVictoryAuraExpiry > SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp &&
		    SolvaraMonoSingleton<PersistentDataController>.Instance.User.ArenaVictoryAura >= 3)
		{
			return 1;
		}
		return 0;
	}
	
	/// <summary>
	/// Same test as the stamina gain, but with a threshold of 5. The result is added to each row's
	/// valor figure.
	/// </summary>
	private int CalculateValorGainFromAura()
	{
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.ArenaVictoryAuraExpiry > SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp &&
		    SolvaraMonoSingleton<PersistentDataController>.Instance.User.ArenaVictoryAura >= 5)
		{
			return 1;
		}
		return 0;
	}	
}
