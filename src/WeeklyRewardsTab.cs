/*
 * Lists each league's weekly rewards, with the highest league first. The first Initialise hides
 * the pooled rows, lengthens the list on tall screens and subscribes the row callback. Every call
 * scrolls to the top and sizes the list to ArenaWeeklyRewardsList's length, and the callback fills
 * each visible row.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WeeklyRewardsTab : SolvaraMonoBehaviour
{
	[SerializeField]
	private tk2dSpriteCollectionData _guiCollection = null;
	[SerializeField]
	private tk2dUIQuickScrollableArea _arenaRewardsScrollableArea = null;
	private bool _isInitialised = false;

	public void Initialise()
	{
		if (!_isInitialised)
		{
			_isInitialised = true;
			_arenaRewardsScrollableArea.Initialise();
			// Set default active status
			for (int i = 0; i < _arenaRewardsScrollableArea.ScrollListItemInstances.Length; i++)
			{
				_arenaRewardsScrollableArea.ScrollListItemInstances[i].gameObject.SetActive(false);
			}
			if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
			{
				_arenaRewardsScrollableArea.ScrollableArea.VisibleAreaLength += 240;
			}
			_arenaRewardsScrollableArea.OnUpdateScrollItem += HandleOnUpdateArenaRewardsScrollItem;
		}

		_arenaRewardsScrollableArea.ScrollableArea.SetScrollPercentWithoutEvent(0);
		_arenaRewardsScrollableArea.RefreshContent(true);
		_arenaRewardsScrollableArea.SetContentLength(SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count);	
	}

	private void HandleOnUpdateArenaRewardsScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
	{
		List<ArenaWeeklyRewards> rewardsList = SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList;
		if (rowIdx < SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count)
		{
			ArenaPanelRewardScrollItem item = scrollItem as ArenaPanelRewardScrollItem;
			// Rows run in reverse order. With 5 leagues, row 0 shows league 4 and row 4 shows
			// league 0, and that index also names the league icon sprite.
			int leagueNum = rewardsList.Count - rowIdx - 1;
			ArenaWeeklyRewards rewards = rewardsList[leagueNum];
			item.gameObject.SetActive(true);
			item.LeagueNameTextMesh.text = rewards.Name;
			item.LeagueIcon.SetSprite("iconLeague" + leagueNum);
			item.LeagueRatingTextMesh.text = rewards.ReqRating.ToString();
			// A ReqRank above 0 shows the rank requirement. Otherwise the rank element is hidden.
			if (rewards.ReqRank > 0)
			{
				item.LeagueRankGO.SetActive(true);
				item.LeagueRankTextMesh.text = "Rank " + rewards.ReqRank.ToString();
			}
			else
			{
				item.LeagueRankGO.SetActive(false);
			}
			// Reward slots past this league's reward count are hidden.
			for (int i = 0; i < item.RewardsGO.Length; i++)
			{
				if (i < rewards.Rewards.Length)
				{
					item.RewardsGO[i].SetActive(true);
					item.RewardsTextMesh[i].text = rewards.Rewards[i].Qty.ToString();
					// Unit rewards use Params[0] as the unit number for both the icon collection
					// and the sprite name. Other reward types use ItemIcon from the GUI
					// collection.
					if (rewards.Rewards[i].Type == RewardData.RewardTypeEnum.Unit)
					{
						tk2dSpriteCollectionData coll = DynamicAssetsManager.Instance.GetIconSpriteCollectionByUnit(rewards.Rewards[i].Params[0]);
						item.RewardsIcon[i].SetSprite(coll, rewards.Rewards[i].Params[0].ToString());
					}
					else
					{
						item.RewardsIcon[i].SetSprite(_guiCollection, rewards.Rewards[i].ItemIcon);
					}
				}
				else
				{
					item.RewardsGO[i].SetActive(false);
				}
			}
		}
		else
		{
			scrollItem.gameObject.SetActive(false);
		}
	}
}
