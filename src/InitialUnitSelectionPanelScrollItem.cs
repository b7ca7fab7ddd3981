/*
 * Fills one unit's detail view with its name, sprite and stats. The skill panes are stacked
 * beneath the stats pane, and the scroll area's content length is set to the total stacked height.
 */
using UnityEngine;

public class InitialUnitSelectionPanelScrollItem : SolvaraMonoBehaviour
{
    #region Unity Serializable Fields

    [SerializeField] private tk2dTextMesh _nameTextMesh;
    [SerializeField] private tk2dSprite _babyFormSprite;
    [SerializeField] private UnitStatsPane _statsPane;
    [SerializeField] private UnitDescriptionPanelSkillNStatusScrollItem _ssSkillPane;
    [SerializeField] private UnitDescriptionPanelSkillNStatusScrollItem _fsSkillPane;
    [SerializeField] private UnitDescriptionPanelSkillNStatusScrollItem _psSkillPane;
    [SerializeField] private tk2dUIScrollableArea _scrollableArea;

    #endregion

    #region Public Methods

    public void UpdateUI(int unitNum, int evolvedUnitNum)
    {
        UnitData unitData = UnitDataService.Instance.GetLocalGameUnitData(unitNum);
        _nameTextMesh.text = unitData.Name;
        // The sprite is looked up by the unit number as text, for example "5".
        _babyFormSprite.SetSprite(unitNum.ToString());
        _statsPane.UpdateUI(unitData, AttributeTypeEnum.Balance, 1, 0, 0, 0, 0, 0);

        // Skill pane positions start from a copy of the stats pane's position, so all panes share
        // its x and z and only y changes.
        Vector3 localPos = _statsPane.transform.localPosition;
        Vector2 currDimensions = _statsPane.BackgroundSlicedSprite.dimensions;
        // The stats background grows with the lore text: a lore 120 units high gives 180 + 120 =
        // 300.
        currDimensions.y = 180 + _statsPane.LoreTextMesh.GetEstimatedMeshBoundsForString(_statsPane.LoreTextMesh.text).size.y;
        _statsPane.BackgroundSlicedSprite.dimensions = currDimensions;

        // Running offset below the top. Each visible pane is placed at its negative, then adds its
        // own height plus a 10 gap. Example: a 300 stats background gives 320; an SS pane 150 high
        // sits at -320 and moves the offset to 480 for the next pane.
        float dividand = _statsPane.BackgroundSlicedSprite.dimensions.y + 20;

        if (unitData.SS.Length > 1)
        {
            _ssSkillPane.gameObject.SetActive(true);
            _ssSkillPane.UpdateUI(SkillType.ss, unitData.SS, 1);
            localPos.y = -dividand;
            _ssSkillPane.transform.localPosition = localPos;

            dividand += _ssSkillPane.Background.dimensions.y + 10;
        }
        else
        {
            _ssSkillPane.gameObject.SetActive(false);
        }

        if (unitData.FS.Length > 1)
        {
            _fsSkillPane.gameObject.SetActive(true);
            _fsSkillPane.UpdateUI(SkillType.fs, unitData.FS, 1);
            localPos.y = -dividand;
            _fsSkillPane.transform.localPosition = localPos;

            dividand += _fsSkillPane.Background.dimensions.y + 10;
        }
        else
        {
            _fsSkillPane.gameObject.SetActive(false);
        }

        // Only the first passive is shown, and a pane with nothing to show is hidden without
        // adding to the offset.
        if (unitData.Passives.Length > 0)
        {
            _psSkillPane.gameObject.SetActive(true);
            _psSkillPane.UpdateUI(SkillType.ps, unitData.Passives[0], 1);
            localPos.y = -dividand;
            _psSkillPane.transform.localPosition = localPos;

            dividand += _psSkillPane.Background.dimensions.y + 10;
        }
        else
        {
            _psSkillPane.gameObject.SetActive(false);
        }

        // The final offset becomes the scrollable length, covering the stats pane plus all visible
        // panes and their gaps.
        _scrollableArea.ContentLength = dividand;
    }

    #endregion
}
