/*
 * Plays a simpler reveal for one summoned unit. AnimateIn takes a stack slot the same way as
 * SummonAnimationPanel and starts AnimationCoroutine. The coroutine picks the title, portrait and
 * disc for SummonedUnit and opens the unit description panel early in the sequence. It unlocks
 * input at the end, and a background tap then calls AnimateOut, which fades every tk2d element and
 * parks the panel.
 */
using UnityEngine;
using System.Collections;

public class SummonAnimationPanelOld : StackablePanel<SummonAnimationPanelOld> {
    public tk2dUIItem BackgroundBtn;
    public Transform UnitSpriteAnchor;
    public tk2dSprite UnitSprite;
    public tk2dSprite DiskSprite;
    public ParticleSystem CondensationParticleSystem;
    public ParticleSystem ActivateDiskParticleSystem;
    public ParticleSystem SunflareParticleSystem;
    public ParticleSystem RisingGlowParticleSystem;
    public tk2dTextMesh RarityTextMesh;
    public ParticleSystem RarityParticleSystem;

    /// <summary>
    /// Must be set before AnimateIn. It is excluded from serialization and cleared by AnimateOut.
    /// </summary>
    [System.NonSerialized] public UserUnitData SummonedUnit;

    /// <summary>
    /// Stays false for the whole coroutine, about 5.4s, so an early background tap is ignored.
    /// </summary>
    private bool _enableInput;

    private bool _isInitialised;

    public override void AnimateIn(float offset = 0) {
        if (_isShowing) return;

        _isShowing = true;

        for (var i = StackablePanelStacks.Stacks.Length - 1; i >= 0; i--) {
            if (StackablePanelStacks.Stacks[i] == null &&
                (i == 0 || StackablePanelStacks.Stacks[i - 1] != null)) {
                _stackId = i;
                StackablePanelStacks.Stacks[i] = this;
                break;
            }
        }

        transform.parent = SolvaraMonoSingleton<CameraAnchor>.Instance.CenterAnchor.transform;
        transform.localPosition = new Vector3(0, 0, -500 - _stackId * 50);

        if (!_isInitialised) {
            _isInitialised = true;
            // Subscribed only once, and it closes the panel only after the sequence finishes.
            BackgroundBtn.OnClick += () => {
                if (_enableInput) {
                    AnimateOut(true);
                }
            };
        }

        StartCoroutine(AnimationCoroutine());
    }

    public override void AnimateOut(bool setInactive) {
        if (!_isShowing) return;

        _isShowing = false;
        if (_stackId >= 0) StackablePanelStacks.Stacks[_stackId] = null;
        _stackId = -1;
        transform.parent = null;

        // Fades all tk2d instances under the panel and then parks it at (-2000, -2000).
        gameObject.TweenTk2dInstancesAlphaRecursively(0.5f, 0, (obj) => {
            transform.localPosition = new Vector3(-2000, -2000, 0);
        });

        SummonedUnit = null;
        SunflareParticleSystem.Stop();
        RisingGlowParticleSystem.Stop();
    }

    /* ANIMATION */

    private IEnumerator AnimationCoroutine() {
        _enableInput = false;

        var unitGameData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(SummonedUnit.UnitNum);

        var showRareTitle = false;
        // Rarity 5 and up uses the top title, 4 the middle and 3 the lowest. Lower rarities show
        // none.
        if (unitGameData.Rarity >= 5) {
            RarityTextMesh.text = "ULTRA RARE";
            showRareTitle = true;
        }
        else if (unitGameData.Rarity >= 4) {
            RarityTextMesh.text = "MEGA RARE";
            showRareTitle = true;
        }
        else if (unitGameData.Rarity >= 3) {
            RarityTextMesh.text = "RARE";
            showRareTitle = true;
        }
        RarityTextMesh.gameObject.SetActive(false);

        var portraitSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(SummonedUnit.UnitNum);
        if (portraitSpriteCollection != null) {
            UnitSprite.SetSprite(portraitSpriteCollection, SummonedUnit.UnitNum.ToString());
            var pos = UnitSprite.transform.localPosition;
            // Raises the portrait by half its untrimmed height times its y scale, measured from
            // the anchor.
            pos.y = UnitSprite.CurrentSprite.untrimmedBoundsData[1].y / 2 * UnitSprite.scale.y;
            UnitSprite.transform.localPosition = pos;
        }

        UnitSpriteAnchor.transform.localScale = Vector3.zero;
        UnitSpriteAnchor.transform.localPosition = Vector3.zero;

        DiskSprite.color = new Color(1, 1, 1, 0);
        // Halves rarity and clamps to 1 to 4, so rarity 1 to 3 uses disc1, 4 or 5 uses disc2, and
        // 8 or more uses disc4.
        DiskSprite.SetSprite("disc" + Mathf.Clamp(unitGameData.Rarity / 2, 1, 4));

        _backgroundFader.gameObject.TweenTk2dInstancesAlphaRecursively(0.5f, 0, 1);
        yield return new WaitForSeconds(0.5f);

        // The description panel is opened 0.5s in, while the reveal is still playing. Its back
        // button is always pointed at the summon panel.
        SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = SolvaraMonoSingletonPanel<SummonPanel>.Instance;
        SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowUserUnit;
        SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.UserUnitToShow = SummonedUnit;
        SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.AnimateIn();

        CondensationParticleSystem.Play();
        RisingGlowParticleSystem.Play();
        yield return new WaitForSeconds(1f);

        // The disc's alpha tween and the 2s wait that follows run together before the activation
        // burst.
        DiskSprite.gameObject.TweenTk2dInstancesAlphaRecursively(2, 0, 1);
        yield return new WaitForSeconds(2f);
        ActivateDiskParticleSystem.Play();

        yield return new WaitForSeconds(0.7f);

        // The anchor pops from 0.3 to full size, rises to y 50 in 0.7s, then drifts back to 0 over
        // 10s after a 0.7s delay.
        UnitSpriteAnchor.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
        Go.to(UnitSpriteAnchor.transform, 0.7f, new TweenConfig().scale(Vector3.one).setEaseType(EaseType.ElasticOut));
        UnitSprite.gameObject.TweenTk2dInstancesAlphaRecursively(0.3f, 0, 1);
        Go.to(UnitSpriteAnchor.transform, 0.7f, new TweenConfig().localPosition(new Vector3(0, 50, 0)).setEaseType(EaseType.QuintOut));
        Go.to(UnitSpriteAnchor.transform, 10f, new TweenConfig().localPosition(Vector3.zero).setEaseType(EaseType.QuadInOut).setDelay(0.7f));

        SunflareParticleSystem.Play();

        yield return new WaitForSeconds(0.7f);

        if (showRareTitle) {
            var curColor = RarityTextMesh.color;
            curColor.a = 1;
            RarityTextMesh.color = curColor;
            curColor = RarityTextMesh.color2;
            curColor.a = 1;
            RarityTextMesh.color2 = curColor;
            RarityTextMesh.gameObject.SetActive(true);
            RarityTextMesh.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
            Go.to(RarityTextMesh.transform, 0.5f, new TweenConfig().scale(Vector3.one).setEaseType(EaseType.ElasticOut));
            RarityParticleSystem.Play();
        }

        yield return new WaitForSeconds(0.5f);

        // Input opens here, so only taps after the title settles can close the panel.
        _enableInput = true;
    }

    /// <summary>
    /// Counts down the duration by scaled deltaTime, once per frame.
    /// </summary>
    private IEnumerator WaitForSecondsCoroutine(float duration) {
        float t = duration;
        while (t > 0) {
            t -= Time.deltaTime;
            yield return null;
        }
    }
}
