/*
 * Plain holder for the widgets of one hall-of-fame row, plus the player entry that row currently
 * shows.
 */
using UnityEngine;

public class ArenaHallOfFamePanelScrollItem : SolvaraMonoBehaviour
{
  public tk2dTextMesh TitleTextMesh;
  public tk2dTextMesh NameTextMesh;
  public tk2dSprite LeagueIcon;
  public tk2dTextMesh RatingTextMesh;
  public tk2dUIItem Btn;
  public tk2dBaseSprite GoldFrame;
  public TeamPanelUnitIcon[] UnitIcons;
  public ParticleSystem Particle;

  public ArenaHallOfFamerData AttachedPlayer { get; set; }
}
