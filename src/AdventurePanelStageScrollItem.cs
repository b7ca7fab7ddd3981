/*
 * Fills one stage row of the adventure stage list from a StageData, its ChapterData and a
 * difficulty. SetUI is the only entry point. It records the world, chapter and stage on the row,
 * then writes the level label, title, boss icon, stamina cost, wave count, cleared marker or
 * reward, promotion bonus, description size and the alpha of the solo and co-op start buttons. The
 * world is read from the AdventurePanel singleton's SelectedWorld rather than passed in, so that
 * selection must be set before rows are filled.
 */
using System;

using UnityEngine;


public class AdventurePanelStageScrollItem : SolvaraMonoBehaviour
{
    [SerializeField]
    private GameObject _stageClearedGO;
    [SerializeField]
    private tk2dSprite _icon;
    [SerializeField]
    private tk2dTextMesh _levelText;
    [SerializeField]
    private tk2dTextMesh _title;
    [SerializeField]
    private tk2dTextMesh _bonusTestMesh;
    [SerializeField]
    private tk2dTextMesh _rewardTestMesh;
    [SerializeField]
    private tk2dTextMesh _staminaTextMesh;
    [SerializeField]
    private tk2dTextMesh _wavesTextMesh;
    [SerializeField]
    private tk2dTextMesh _descriptionTextMesh;
    [SerializeField]
    private tk2dUIItem _startSPBtn;
    [SerializeField]
    private tk2dUIItem _startCoOpBtn;

    public tk2dSprite Icon
    {
        get { return _icon; }
    }

    public tk2dUIItem StartSPBtn
    {
        get
        {
            return _startSPBtn;
        }
    }

    public tk2dUIItem StartCoOpBtn
    {
        get
        {
            return _startCoOpBtn;
        }
    }

    /// <summary>
    /// World, chapter and stage last passed to SetUI, kept on the row so they can be read back
    /// after it is filled.
    /// </summary>
    public WorldData AssociatedWorldData
    {
        get;
        set;
    }

    public ChapterData AssociatedChapterData
    {
        get;
        set;
    }

    public StageData AssociatedStageData
    {
        get;
        set;
    }

    public void SetUI(StageData stageData, ChapterData chapterData, int difficulty)
    {
        AssociatedWorldData = SolvaraMonoSingletonPanel<AdventurePanel>.Instance.SelectedWorld;
        AssociatedChapterData = chapterData;
        AssociatedStageData = stageData;

        // The stage number is the text after the last '-' of the stage Id; if there is no '-',
        // LastIndexOf gives -1 and the whole Id is used. With a world Id of at least 1 and a
        // chapter Id below 1000, chapter 3 and stage Id "3-7" read "Stage 3-7". A chapter Id of
        // 1000 or more, a missing world or a world Id below 1 reads "Level 7".
        if (AssociatedWorldData != null && AssociatedWorldData.Id >= 1)
        {
            if (AssociatedChapterData.Id < 1000)
            {
                _levelText.text = "Stage " + chapterData.Id + "-" + stageData.Id.Substring(stageData.Id.LastIndexOf("-") + 1);
            }
            else
            {
                _levelText.text = "Level " + stageData.Id.Substring(stageData.Id.LastIndexOf("-") + 1);
            }
        }
        else
        {
            _levelText.text = "Level " + stageData.Id.Substring(stageData.Id.LastIndexOf("-") + 1);
        }
        
        _title.text = stageData.Name == null ? "???": stageData.Name;

        // A boss stage shows the sprite named by the boss unit Id, scaled uniformly to fit a 140
        // by 145 box using the sprite size in boundsData[1]. For example, a 200 by 100 sprite
        // gives min(0.7, 1.45) = 0.7 and is drawn 140 by 70.
        if (stageData.BossUnitId > 0)
        {
            tk2dSpriteCollectionData spriteCollectionData = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetCreepSpriteCollectionByUnit(stageData.BossUnitId);
            _icon.SetSprite(spriteCollectionData, stageData.BossUnitId.ToString());
            Vector3 scale = _icon.scale;
            scale.x = Mathf.Min(140f / _icon.CurrentSprite.boundsData[1].x, 145f / _icon.CurrentSprite.boundsData[1].y);
            scale.y = scale.x;
            _icon.scale = scale;
        }
        else
        {
            // Stages without a boss use sprite "0" from unit 56's collection at a fixed 1.1 scale
            // instead of being fitted.
            tk2dSpriteCollectionData spriteCollectionData = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetCreepSpriteCollectionByUnit(56);
            _icon.SetSprite(spriteCollectionData, "0");
            _icon.scale = new Vector3(1.1f, 1.1f, 1f);
        }

        int stamina = stageData.StaminaReq;
        if (chapterData.StaminaDiscount > 0)
        {
            // StaminaDiscount is the fraction taken off the cost, and the result is rounded down. For
            // example, a cost of 9 with a discount of 0.5 costs 4.
            stamina = Mathf.FloorToInt(stamina * (1f - chapterData.StaminaDiscount));
        }
        _staminaTextMesh.text = stamina.ToString();

        _wavesTextMesh.text = stageData.NumWaves.ToString();

        // A cleared stage shows the marker and no reward. Otherwise gems take precedence over
        // orbs, so a stage with both lists only its gems, and a reward of exactly 1 uses the
        // singular word.
        if (StageDataUtility.IsStageCleared(stageData, chapterData.CreationTimestamp, difficulty))
        {
            _stageClearedGO.SetActive(true);
            _rewardTestMesh.text = string.Empty;
        }
        else
        {
            _stageClearedGO.SetActive(false);

            if (stageData.GemReward > 0)
            {
                _rewardTestMesh.text = "Reward: " + stageData.GemReward.ToString() + (stageData.GemReward > 1 ? " Gems" : " Gem");
            }
            else if(stageData.OrbReward > 0)
            {
                _rewardTestMesh.text = "Reward: " + stageData.OrbReward.ToString() + (stageData.OrbReward > 1 ? " Orbs" : " Orb");
            }
            else
            {
                _rewardTestMesh.text = string.Empty;
            }
        }

        // Bonus text is only shown when PromotionEndTime is later than the server time, and at
        // most one bonus is shown, in the order coins, XP, stamina. For example, CoinBonus 0.5
        // reads "150% COINS" and StaminaDiscount 0.5 reads "50% STAMINA".
        if (chapterData.PromotionEndTime > SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp)
        {
            if (chapterData.CoinBonus > 0)
            {
                // The "###" format prints no decimals and rounds, so a CoinBonus of 0.25 reads
                // "125% COINS".
                _bonusTestMesh.text = ((1f + chapterData.CoinBonus) * 100f).ToString("###") + "% COINS";
            }
            else if (chapterData.XPBonus > 0)
            {
                _bonusTestMesh.text = ((1f + chapterData.XPBonus) * 100f).ToString("###") + "% EXP";
            }
            else if (chapterData.StaminaDiscount > 0)
            {
                _bonusTestMesh.text = ((1f - chapterData.StaminaDiscount) * 100f).ToString("###") + "% STAMINA";
            }
            else
            {
                _bonusTestMesh.text = string.Empty;
            }
        }
        else
        {
            _bonusTestMesh.text = string.Empty;
        }

        _descriptionTextMesh.text = stageData.Description;
        // The mesh keeps the untranslated description, but the size is judged from the translated
        // text. More than 200 translated characters shrinks it to 0.4 scale; otherwise it uses
        // 0.5.
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.LanguagePack.Translate(_descriptionTextMesh.text).Length > 200)
        {
            _descriptionTextMesh.scale = new Vector3(0.4f, 0.4f, 1f);
        }
        else
        {
            _descriptionTextMesh.scale = new Vector3(0.5f, 0.5f, 1f);
        }

        // The mode the chapter does not allow has its start button faded to 0.6 while the allowed
        // one is at 1, and any other mode shows both at 1. Both buttons are set on every call, so
        // a row filled again for another chapter does not keep an earlier fade.
        if (chapterData.ModeAllowed == MutiplayerModeType.MultiOnly)
        {
            SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_startCoOpBtn.gameObject, 0f, 1f, null, 0f, true, EaseType.Linear);
            SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_startSPBtn.gameObject, 0f, 0.6f, null, 0f, true, EaseType.Linear);
        }
        else if (chapterData.ModeAllowed == MutiplayerModeType.SingleOnly)
        {
            SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_startCoOpBtn.gameObject, 0f, 0.6f, null, 0f, true, EaseType.Linear);
            SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_startSPBtn.gameObject, 0f, 1f, null, 0f, true, EaseType.Linear);
        }
        else
        {
            SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_startCoOpBtn.gameObject, 0f, 1f, null, 0f, true, EaseType.Linear);
            SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_startSPBtn.gameObject, 0f, 1f, null, 0f, true, EaseType.Linear);
        }
    }
}
