/*
 * Plain holder for one opponent row's widgets in the battlers list, plus the opponent that row
 * currently shows.
 */
using UnityEngine;

public class ArenaPanelBattlerScrollItem: SolvaraMonoBehaviour
{
  public tk2dTextMesh NameTextMesh;
  public tk2dTextMesh LvlNWinsTextMesh;
  public tk2dSprite LeagueIcon;
  public tk2dTextMesh RatingTextMesh;
  public tk2dTextMesh StaminaEarnTextMesh;
  public tk2dTextMesh ArenaRewardPtEarnTextMesh;
  public tk2dUIItem BattleBtn;
  public tk2dTextMesh BattleBtnTextmesh;
  public TeamPanelUnitIcon[] UnitIcons;

  public ArenaOpponentData AttachedOpponent { get; set; }
}
