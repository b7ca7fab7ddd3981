/*
 * Fills the post-game earnings panel from CoreGameManager.Earnings each time it animates in,
 * showing coins, experience and gems as text and one disc sprite per captured unit. The OK button
 * handler, which opens the core game menu panel, is attached on the first show only.
 */
using UnityEngine;

public class EarningsPanel: NonStackablePanel<EarningsPanel> {
    [SerializeField]tk2dTextMesh _coinsTextmesh;
    [SerializeField]tk2dTextMesh _expTextmesh;
    [SerializeField]tk2dTextMesh _gemsTextmesh;
    [SerializeField]tk2dUIItem _okBtn;
    [SerializeField]tk2dSprite[] _diskSprites;
    bool _isInitialised;

    public override void AnimateIn (float offset = 0f) {
        base.AnimateIn(offset);

        // The flag keeps repeated shows from adding the OK handler more than once.
        if (!_isInitialised) {
            _isInitialised=true;

            _okBtn.OnClick+= () => { SolvaraMonoSingletonPanel<CoreGameMenuPanel>.Instance.AnimateIn(0f); };
        }

        // Update info
        _coinsTextmesh.text=CoreGameManager.Earnings.CoinsEarned.ToString("n0");
        _expTextmesh.text=CoreGameManager.Earnings.PlayerExpEarned.ToString();
        _gemsTextmesh.text=CoreGameManager.Earnings.GemsEarned.ToString();

        // "Captured unit"
        for(int i=0; i<_diskSprites.Length; ++i) {
            // Slots beyond the number of captured units are hidden. With three slots and one
            // capture, only the first slot shows, using "discSmall" plus the unit's rarity number.
            if(i<CoreGameManager.Earnings.CapturedUnits.Count) {
                UserUnitData uud = CoreGameManager.Earnings.CapturedUnits[i]; 
                _diskSprites[i].gameObject.SetActive(true);
                UnitData ud =SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(uud.UnitNum);
                _diskSprites[i].SetSprite("discSmall" + GameGlobals.UnitRarityToDiskSpriteNumber(ud.Rarity));
            } else {
                _diskSprites[i].gameObject.SetActive(false);
            }
        }
    }
}
