/*
 * Stacked panel that shows a named player's team as portraits and as a team summary. Callers set
 * NameToDisplay and UnitsToDisplay before AnimateIn, which reads both.
 */
using UnityEngine;

public class ArenaRankedUserDetailPanel : StackablePanel<ArenaRankedUserDetailPanel>
{
  [SerializeField]
  private TeamPanelUnitDisplay[] _displayedUnits;
  [SerializeField]
  private TeamPanelScrollItem _teamDetail;

  private bool _isInitialised = false;

  public UserUnitData[] UnitsToDisplay { get; set; }
  public string NameToDisplay { get; set; }

  public override void AnimateIn(float offset = 0f)
  {
    base.AnimateIn(offset);

    if (!_isInitialised)
    {
      _isInitialised = true;
      _backBtn.OnClick += () => AnimateOut();
    }

    //Init display team
    for(int i=0; i<4; ++i)
    {
      if (UnitsToDisplay[i] == null)
      {
        _displayedUnits[i].gameObject.SetActive(false);
      }
      else
      {
        tk2dSpriteCollectionData spriteCollection = null;
        spriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(UnitsToDisplay[i].UnitNum);

        if (spriteCollection != null)
        {
          _displayedUnits[i].gameObject.SetActive(true);

          _displayedUnits[i].Sprite.SetSprite(spriteCollection, UnitsToDisplay[i].UnitNum.ToString());
          Vector3 newShadowSz = _displayedUnits[i].Sprite.scale;
          // The shadow's width is scaled to 1.2 times the portrait's boundsData[1].x. For example,
          // a portrait width of 100, a shadow width of 50 and a sprite scale of 1 give 100 / 50 ×
          // 1.2 × 1 = 2.4.
          newShadowSz.x = _displayedUnits[i].Sprite.CurrentSprite.boundsData[1].x / _displayedUnits[i].Shadow.CurrentSprite.boundsData[1].x * 1.2f * _displayedUnits[i].Sprite.scale.x;
          _displayedUnits[i].Shadow.scale = newShadowSz;
        }
        else
        {
          _displayedUnits[i].gameObject.SetActive(false);
        }
      }
    }

    _teamDetail.TeamTitleTextMesh.text = NameToDisplay;
    _teamDetail.SetDisplayTeam(UnitsToDisplay);
  }
}
