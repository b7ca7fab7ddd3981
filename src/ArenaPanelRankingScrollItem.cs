/*
 * Plain holder for one ranking row's widgets, plus the opponent that row currently shows.
 */
using UnityEngine;

public class ArenaPanelRankingScrollItem : SolvaraMonoBehaviour
{
  public tk2dTextMesh RankingTextMesh;
  public tk2dTextMesh NameTextMesh;
  public tk2dTextMesh LvlNWinsTextMesh;
  public tk2dSprite LeagueIcon;
  public tk2dTextMesh RatingTextMesh;
  public tk2dUIItem InspectBtn;

  public ArenaOpponentData AttachedRankingOpponent { get; set; }
}
