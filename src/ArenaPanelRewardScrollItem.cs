/*
 * Plain holder for one league's reward row, with parallel arrays for its reward slots.
 */
using UnityEngine;

public class ArenaPanelRewardScrollItem : SolvaraMonoBehaviour {
  public tk2dTextMesh LeagueNameTextMesh;
  public tk2dSprite LeagueIcon;
  public GameObject LeagueRankGO;
  public tk2dTextMesh LeagueRankTextMesh;
  public tk2dTextMesh LeagueRatingTextMesh;
  public GameObject[] RewardsGO;
  public tk2dSprite[] RewardsIcon;
  public tk2dTextMesh[] RewardsTextMesh;
}
