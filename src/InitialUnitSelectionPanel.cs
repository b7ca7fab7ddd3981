/*
 * Lets the player pick one of three starting units. Pressing a unit button swaps the selection
 * node for a description node filled with that unit's details, the select-again button swaps back,
 * and the OK button closes the panel. The chosen index is kept so SelectedUnitNum can report the
 * matching unit number.
 */
using UnityEngine;

public class InitialUnitSelectionPanel : NonStackablePanel<InitialUnitSelectionPanel>
{
    #region Unity Serializable Fields

    [SerializeField] private tk2dTextMesh _titleText;
    [SerializeField] private GameObject _initialSelectionNode;
    [SerializeField] private tk2dUIItem[] _unitSelectionBtns;
    [SerializeField] private GameObject _descriptionNode;
    [SerializeField] private InitialUnitSelectionPanelScrollItem _unitDetailsItem;
    [SerializeField] private tk2dUIItem _okBtn;
    [SerializeField] private tk2dUIItem _selectAgainBtn;

    #endregion

    #region Private Variables

    private int _selectedUnitIdx;

    /// <summary>
    /// Paired by index with InitialMonsterNums and with the order of _unitSelectionBtns, so at most
    /// three selection buttons can be used without indexing past these arrays.
    /// </summary>
    private static int[] InitialMonsterNums = new int[3] { 1, 5, 9 };
    private static int[] InitialMonsterEvolvedNums = new int[3] { 3, 7, 11 };
    #endregion

    #region Properties

    /// <summary>
    /// Before any click, _selectedUnitIdx is 0, so this reports the first entry, 1.
    /// </summary>
    public int SelectedUnitNum { get { return InitialMonsterNums[_selectedUnitIdx]; } }

    #endregion

    #region Unity Methods

    public override void AnimateIn(float offset = 0)
    {
        // When the title still starts with "Select" while the language is not English, the current
        // scene is reloaded before the panel goes on to animate in.
        if (PersistentDataController.Instance.User.PreferredLanguage != Language.English
            && _titleText.text.StartsWith("Select"))
        {
            // This is to be done for some cases where initial monster popup comes in bno enough haste
            Application.LoadLevel(Application.loadedLevel);
        }

        base.AnimateIn(offset);

        for (int i = 0; i < _unitSelectionBtns.Length; i++)
        {
            // A per-iteration copy, so each lambda keeps its own button index rather than the loop
            // variable's final value.
            int idx = i;
            _unitSelectionBtns[i].OnClick += () => HandleUnitClicked(idx);
        }

        _okBtn.OnClick += () => AnimateOut(true);
        _selectAgainBtn.OnClick += () =>
                                     {
                                         _initialSelectionNode.SetActive(true);
                                         _descriptionNode.SetActive(false);
                                     };
    }

    #endregion

    #region Private Methods

    private void HandleUnitClicked(int idx)
    {
        _selectedUnitIdx = idx;
        _initialSelectionNode.SetActive(false);
        _descriptionNode.SetActive(true);
        _unitDetailsItem.UpdateUI(InitialMonsterNums[idx], InitialMonsterEvolvedNums[idx]);
    }

    #endregion
}
