/*
 * Runs the arena rankings tab. The first Initialise wires each pooled row's inspect button,
 * lengthens the list on tall screens and subscribes the row callback. Every call then fills the
 * banner with the player's league, rating, name, level, wins and rank, and resets the list to
 * ArenaRankingTopList's length. Inspecting a row fetches that user's defense team and opens
 * ArenaRankedUserDetailPanel with it.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class RankingsTab : SolvaraMonoBehaviour
{
	[SerializeField]
	private tk2dUIQuickScrollableArea _arenaRankingScrollableArea = null;
	[SerializeField]
	private tk2dSprite _leagueIcon = null;
	[SerializeField]
	private tk2dTextMesh _ratingTextMesh = null;
	[SerializeField]
	private tk2dTextMesh _nameTextMesh = null;
	[SerializeField]
	private tk2dTextMesh _lvlNWinsTextMesh = null;
	[SerializeField]
	private tk2dTextMesh _rankCountTextMesh = null;

	private bool _isInitialised = false;
	
	public void Initialise()
	{
		if (!_isInitialised)
		{
			_isInitialised = true;
			// Add an event to INSPECT! btn on each item
			_arenaRankingScrollableArea.Initialise();
			for (int i = 0; i < _arenaRankingScrollableArea.ScrollListItemInstances.Length; i++)
			{
				ArenaPanelRankingScrollItem scrollItem = _arenaRankingScrollableArea.ScrollListItemInstances[i] as ArenaPanelRankingScrollItem;
				scrollItem.InspectBtn.OnClick += () => 
				{
					HandleViewBtnClicked(scrollItem);
				};
				scrollItem.gameObject.SetActive(false);
			}
			// Same tall-screen rule as the other arena tabs: a height/width ratio above 1.75 adds
			// 240 to the visible length.
			if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
			{
				_arenaRankingScrollableArea.ScrollableArea.VisibleAreaLength += 240;
			}
			_arenaRankingScrollableArea.OnUpdateScrollItem += HandleOnUpdateArenaRankingsScrollItem;
		}
		
		// Set myself on banner
		_leagueIcon.SetSprite("iconLeague" + SolvaraMonoSingleton<ArenaService>.Instance.MyLeague);
		_ratingTextMesh.text = SolvaraMonoSingleton<ArenaService>.Instance.MyRating.ToString();
		_nameTextMesh.text = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name;
		_lvlNWinsTextMesh.text = "Lv " + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.CalculateCurLvl() + " / " + SolvaraMonoSingleton<ArenaService>.Instance.MyWins + " Wins";
		// A rank of 0 or below shows as "-". Otherwise "n0" adds group separators, so 12345 shows
		// as "12,345" in an English culture.
		if (SolvaraMonoSingleton<ArenaService>.Instance.MyRank <= 0)
		{
			_rankCountTextMesh.text = "-";
		}
		else
		{
			_rankCountTextMesh.text = SolvaraMonoSingleton<ArenaService>.Instance.MyRank.ToString("n0");
		}
		
		_arenaRankingScrollableArea.ScrollableArea.SetScrollPercentWithoutEvent(0);
		_arenaRankingScrollableArea.RefreshContent(true);
		_arenaRankingScrollableArea.SetContentLength(SolvaraMonoSingleton<ArenaService>.Instance.ArenaRankingTopList.Count);	
	}
	
	private void HandleOnUpdateArenaRankingsScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
	{
		List<ArenaOpponentData> rankingList = SolvaraMonoSingleton<ArenaService>.Instance.ArenaRankingTopList;
		// Rows map straight to list indexes. Indexes past the end hide their pooled row.
		if (rowIdx < rankingList.Count)
		{
			int itemNum = rowIdx;
			ArenaOpponentData opponent = rankingList[itemNum];
			ArenaPanelRankingScrollItem item = scrollItem as ArenaPanelRankingScrollItem;
			item.AttachedRankingOpponent = opponent;
			item.RankingTextMesh.text = opponent.Rank.ToString();
			item.LeagueIcon.SetSprite("iconLeague" + opponent.League);
			item.RatingTextMesh.text = opponent.Rating.ToString();
			item.NameTextMesh.text = opponent.Name;
			item.LvlNWinsTextMesh.text = "Lv " + opponent.CalculateCurLvl() + " / " + opponent.ArenaWins.ToString("n0") + " Wins";
			item.gameObject.SetActive(true);
		}
		else
		{
			scrollItem.gameObject.SetActive(false);
		}
	}
	
	/// <summary>
	/// The callback ignores any reply whose id does not match this request's MongoId, using ordinal
	/// comparison. It hides the spinner only for a matching reply.
	/// </summary>
	private void HandleViewBtnClicked(ArenaPanelRankingScrollItem item)
	{
		LoadSpinnerDialogPanel.Instance.AnimateIn(0f, 10f);
		string searchId = item.AttachedRankingOpponent.MongoId;
		SolvaraMonoSingleton<ArenaService>.Instance.GetUserDefenseTeam(searchId, delegate(string id, UserUnitData[] obj)
		{
			if (!id.Equals(searchId, StringComparison.Ordinal))
			{
				return;
			}
			LoadSpinnerDialogPanel.Instance.AnimateOut();
			ArenaRankedUserDetailPanel.Instance.NameToDisplay = item.AttachedRankingOpponent.Name;
			ArenaRankedUserDetailPanel.Instance.UnitsToDisplay = obj;
			ArenaRankedUserDetailPanel.Instance.AnimateIn(0f);
		});
	}
}
