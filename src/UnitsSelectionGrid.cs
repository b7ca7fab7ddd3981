/*
 * Wraps a pooled quick-scroll list whose rows hold unit icons, and turns row recycling into flat
 * icon indexes for its listeners. Initialise must run first. It sets up the scroll area, forwards
 * each row refresh as OnUnitIconNeedUpdate calls with the icon's index, and hooks every pooled
 * icon so a click raises OnUnitClicked with the data index it currently shows. Owners supply the
 * row count through SetContentLength and redraw with Refresh. The tutorial methods freeze
 * scrolling, move target icons to a given z and attach a pointer sprite; TutorialUnitCleanUp
 * reverses this.
 */
using UnityEngine;

public class UnitsSelectionGrid : MonoBehaviour
{
    /// <summary>
    /// Receives the flat unit index and the icon instance that displays it.
    /// </summary>
    public delegate void OnUnitIconEventHandler(int iconIdx, UnitSelectionGridUnitIcon icon);
    [SerializeField]
    private tk2dUIQuickScrollableArea _unitsQuickScroll;

    // Event handlers

    public event OnUnitIconEventHandler OnUnitIconNeedUpdate;
    
    /// <summary>
    /// Raised on an icon click with the data index worked out from the current scroll position.
    /// </summary>
    public event OnUnitIconEventHandler OnUnitClicked;
    
    public UnitSelectionGridUnitIcon IconTemplate
    {
        get
        {
            // Returns the first icon of the row template. The template must be a
            // UnitsSelectionGridScrollItemRow with at least one icon.
            UnitsSelectionGridScrollItemRow templateRow = _unitsQuickScroll.ScrollItemTemplate as UnitsSelectionGridScrollItemRow;
            return templateRow.UnitIcons[0];
        }
    }

    public tk2dUIQuickScrollableArea QuickScrollArea
    {
        get
        {
            return _unitsQuickScroll;
        }
    }

    public void Initialise()
    {
        // Initialises the scroll area first so its pooled row instances exist for the loops below.
        _unitsQuickScroll.Initialise();
        _unitsQuickScroll.OnUpdateScrollItem += HandleOnUpdateScrollItem;
        for (int i = 0; i < _unitsQuickScroll.ScrollListItemInstances.Length; i++)
        {
            // Loop indices are copied so each click closure keeps its own row and column.
            int rowIdx = i;
            UnitsSelectionGridScrollItemRow row = _unitsQuickScroll.ScrollListItemInstances[i] as UnitsSelectionGridScrollItemRow;
            for (int j = 0; j < row.UnitIcons.Length; j++)
            {
                UnitSelectionGridUnitIcon unitIcon = row.UnitIcons[j];
                int colIdx = j;
                row.UnitIcons[j].UIItem.OnClick += () =>
                {
                    // Pooled rows are reused in a ring. Instance firstRow shows the first visible
                    // data row, and instances before it show rows one pool length further on. The
                    // 5 assumes five icons per row. Example: pool 6, first element 8, so firstRow
                    // is 2. Instance 3 gives (3 - 2 + 8) * 5 = 45 + col, which is data row 9.
                    // Instance 0 gives (0 - 2 + 8) * 5 = 30, plus 6 * 5 = 60, which is data row
                    // 12.
                    int firstRow = _unitsQuickScroll.CurDisplayedFirstElemIndex % _unitsQuickScroll.ScrollListDisplayCount;
                    int idx = (rowIdx - firstRow + _unitsQuickScroll.CurDisplayedFirstElemIndex) * 5 + colIdx;

                    if (rowIdx < _unitsQuickScroll.CurDisplayedFirstElemIndex % _unitsQuickScroll.ScrollListDisplayCount)
                        idx += _unitsQuickScroll.ScrollListDisplayCount * 5;

                    if (OnUnitClicked != null)
                        OnUnitClicked(idx, unitIcon);
                };
            }
        }
    }

    /// <summary>
    /// bruteForce is passed straight to the scroll area and defaults to true.
    /// </summary>
    public void Refresh(bool bruteForce = true)
    {
        _unitsQuickScroll.RefreshContent(bruteForce);
    }

    /// <summary>
    /// Takes a number of rows, not a number of units.
    /// </summary>
    public void SetContentLength(int numRows)
    {
        _unitsQuickScroll.SetContentLength(numRows);
    }

    public void Clear()
    {
        // Unlinks unit data from every pooled icon, including icons that are not visible.
        for (int i = 0; i < _unitsQuickScroll.ScrollListItemInstances.Length; i++)
        {
            UnitsSelectionGridScrollItemRow row = _unitsQuickScroll.ScrollListItemInstances[i] as UnitsSelectionGridScrollItemRow;
            for (int j = 0; j < row.UnitIcons.Length; j++)
            {
                row.UnitIcons[j].AssociatedPlayerUnitData = null;
            }
        }
    }

    private void HandleOnUpdateScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
    {
        UnitsSelectionGridScrollItemRow row = scrollItem as UnitsSelectionGridScrollItemRow;
        for (int i = 0; i < row.UnitIcons.Length; i++)
        {
            // The flat index is row times icons per row, plus column. It matches the click index
            // only when each row holds five icons.
            int idx = i + rowIdx * row.UnitIcons.Length;
            if (OnUnitIconNeedUpdate != null)
                OnUnitIconNeedUpdate(idx, row.UnitIcons[i]);
        }
    }

    public void TutorialUnitSetup(float zPos, tk2dSprite pointerSprite, System.Collections.Generic.List<UserUnitData> selectedUnits = null)
    {
        // Scrolling is turned off so the highlighted icon stays in place until
        // TutorialUnitCleanUp.
        _unitsQuickScroll.ScrollableArea.enabled = false;

        // On the fusion or evolve panel, the first two pooled rows are searched. Every active icon
        // there must have unit data.
        if (SolvaraMonoSingletonPanel<FusionPanel>.Instance.IsShowing || SolvaraMonoSingletonPanel<EvolvePanel>.Instance.IsShowing)
        {
            for (int i = 0; i < Mathf.Min(_unitsQuickScroll.ScrollListItemInstances.Length,2); i++)
            {
                UnitsSelectionGridScrollItemRow row = _unitsQuickScroll.ScrollListItemInstances[i] as UnitsSelectionGridScrollItemRow;
                for (int j = 0; j < row.UnitIcons.Length; j++)
                {
                    if (row.UnitIcons[j].gameObject.activeSelf)
                    {
                        if (SolvaraMonoSingletonPanel<FusionPanel>.Instance.IsShowing && row.UnitIcons[j].AssociatedPlayerUnitData.UnitNum == TutorialUnits.FUSION_UNIT)
                        {
                            row.UnitIcons[j].transform.position = new Vector3(row.UnitIcons[j].transform.position.x, row.UnitIcons[j].transform.position.y, zPos);
                            row.UnitIcons[j].DisableUnitDescription = true;
                            pointerSprite.transform.parent = row.UnitIcons[j].transform;
                            // break leaves only this row's loop, so a match in each of the first
                            // two rows can be moved.
                            break;
                        }
                        else if (SolvaraMonoSingletonPanel<EvolvePanel>.Instance.IsShowing && row.UnitIcons[j].AssociatedPlayerUnitData.UnitNum == TutorialUnits.EVOLVE_MAT_1)
                        {
                            // There is no break here, so every matching material icon in the
                            // searched rows is moved. The pointer is attached only while
                            // selectedUnits is empty, so a list must be passed for this case.
                            row.UnitIcons[j].transform.position = new Vector3(row.UnitIcons[j].transform.position.x, row.UnitIcons[j].transform.position.y, zPos);
                            row.UnitIcons[j].DisableUnitDescription = true;

                            //show mat pointer when none has been selected.
                            if (selectedUnits.Count == 0)
                                pointerSprite.transform.parent = row.UnitIcons[j].transform;
                        }
                    }
                }
            }
        }
        else if (SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.Mode == UnitsInventoryPanel.ModeEnum.SelectMainEvolveUnit)
        {
            UnitsSelectionGridScrollItemRow row = _unitsQuickScroll.ScrollListItemInstances[0] as UnitsSelectionGridScrollItemRow;

            for (int j = 0; j < row.UnitIcons.Length; j++)
            {
                // Picks the first icon in the top pooled row whose unit number is above 12 and is
                // not TutorialUnits.UNIT_AFTER_EVOLVE.
                if (row.UnitIcons[j].AssociatedPlayerUnitData != null && row.UnitIcons[j].AssociatedPlayerUnitData.UnitNum > 12
                    && row.UnitIcons[j].AssociatedPlayerUnitData.UnitNum != TutorialUnits.UNIT_AFTER_EVOLVE)
                {
                    row.UnitIcons[j].transform.position = new Vector3(row.UnitIcons[j].transform.position.x, row.UnitIcons[j].transform.position.y, zPos);
                    row.UnitIcons[j].DisableUnitDescription = true;
                    pointerSprite.transform.parent = row.UnitIcons[j].transform;
                    break;
                }
            }
        }
        else
        {
            UnitsSelectionGridScrollItemRow row = _unitsQuickScroll.ScrollListItemInstances[0] as UnitsSelectionGridScrollItemRow;

            for (int j = 0; j < row.UnitIcons.Length; j++)
            {
                // Otherwise the target is TutorialUnits.EVOLVE_UNIT in the top pooled row.
                if (row.UnitIcons[j].AssociatedPlayerUnitData != null && row.UnitIcons[j].AssociatedPlayerUnitData.UnitNum == TutorialUnits.EVOLVE_UNIT)
                {
                    row.UnitIcons[j].transform.position = new Vector3(row.UnitIcons[j].transform.position.x, row.UnitIcons[j].transform.position.y, zPos);
                    row.UnitIcons[j].DisableUnitDescription = true;
                    pointerSprite.transform.parent = row.UnitIcons[j].transform;
                    break;
                }
            }
        }
    }

    public void TutorialUnitCleanUp()
    {
        // Restores scrolling. For the first two pooled rows, it re-enables unit descriptions and
        // resets each icon's local z to -1, which covers every icon the setup can move.
        _unitsQuickScroll.ScrollableArea.enabled = true;

        for (int i = 0; i < Mathf.Min(_unitsQuickScroll.ScrollListItemInstances.Length, 2); i++)
        {
            UnitsSelectionGridScrollItemRow row = _unitsQuickScroll.ScrollListItemInstances[i] as UnitsSelectionGridScrollItemRow;
            for (int j = 0; j < row.UnitIcons.Length; j++)
            {
                row.UnitIcons[j].DisableUnitDescription = false;
                row.UnitIcons[j].transform.localPosition = new Vector3(row.UnitIcons[j].transform.localPosition.x, row.UnitIcons[j].transform.localPosition.y, -1f);
            }
        }
    }
}
