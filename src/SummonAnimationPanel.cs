/*
 * Plays the staged reveal that follows a summon. AnimateIn takes a slot in the shared panel stack,
 * flashes the background to black and starts AnimationCoroutine. The coroutine finds the rarest
 * unit in SummonedUnits and scales the title, sound, portal, lightning and disc effects to its
 * rarity. It then waits for a tap on the close button, shows the portrait and passes the result to
 * another panel before calling AnimateOut. RotateTransformJob runs alongside and reads
 * _slowRotations and _isShowing to know when to slow down and when to stop.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// _isShowing, _stackId and _backgroundFader are inherited from StackablePanel, and this class
/// overrides its show and hide steps.
/// </summary>
public class SummonAnimationPanel : StackablePanel<SummonAnimationPanel> {
    [SerializeField] private tk2dUIItem _closePanelBtn;
    [SerializeField] private GameObject _visibleNodeGO;

    [SerializeField] private Transform _motifTransform;
    [SerializeField] private tk2dSprite _motifGlowSprite;
    [SerializeField] private ParticleSystem _motifParticle;

    [SerializeField] private Transform _portalTransform;
    [SerializeField] private tk2dSprite _portalSprite;
    [SerializeField] private ParticleSystem _starParticle;
    [SerializeField] private ParticleSystem _multiStarParticle;
    [SerializeField] private ParticleSystem _lightningStormParticle;
    [SerializeField] private ParticleSystem _portalLightningParticle;
    [SerializeField] private tk2dSprite _diskSprite;
    [SerializeField] private ParticleSystem _diskSpriteTrailParticle;
    [SerializeField] private Transform _diskTravelStartPoint;
    [SerializeField] private Transform _diskTravelMidPoint;
    [SerializeField] private Transform _diskTravelBouncePoint;
    [SerializeField] private Transform _diskTravelEndPoint;
    [SerializeField] private GameObject _floorCrackGO;
    [SerializeField] private Transform _floorCrackTransform;
    [SerializeField] private tk2dSprite _floorCrackRockSprite;
    [SerializeField] private tk2dSprite _floorCrackSprite;
    [SerializeField] private ParticleSystem _floorSmashParticle;
    [SerializeField] private ParticleSystem _diskSpriteReactionParticle;
    [SerializeField] private ParticleSystem _diskSpriteExplosionParticle;
    [SerializeField] private ParticleSystem _diskSpriteElectricParticle;
    [SerializeField] private ParticleSystem _sunraysParticle;
    [SerializeField] private ParticleSystem _glowParticle;

    [SerializeField] private GameObject _handNode;
    [SerializeField] private Transform _handSpriteTransform;
    [SerializeField] private GameObject _unitNode;
    [SerializeField] private tk2dSprite _unitSprite;
    [SerializeField] private tk2dTextMesh _rarityTextMesh;

    [SerializeField] private AudioClip _summonCrashAudioSfx;
    [SerializeField] private AudioClip _summonCrashRareAudioSfx;
    [SerializeField] private AudioClip _summonAppearAudioSfx;

    /// <summary>
    /// Each rarity tier uses a two-colour pair for its title: the first goes to the text mesh's
    /// color and the second to color2.
    /// </summary>
    private static readonly Color rare3Color1 = new Color(1f, 1f, 0.8f);
    private static readonly Color rare3Color2 = new Color(0.93f, 0.72f, 0.36f);
    private static readonly Color rare4Color1 = new Color(1f, 1f, 0.8f);
    private static readonly Color rare4Color2 = new Color(1f, 0.88f, 0f);
    private static readonly Color rare5Color1 = SolvaraColor.Critical1;
    private static readonly Color rare5Color2 = SolvaraColor.Critical2;

    /// <summary>
    /// The close button sets this flag, and it ends both tap waits in AnimationCoroutine. It is
    /// cleared at the start and again before the portrait hold, so one tap ends only one wait.
    /// </summary>
    private bool _skip;

    private bool _isInitialised;
    /// <summary>
    /// Switches RotateTransformJob from its spin-up loop to its slow-down loop. It turns true when
    /// the disc lands.
    /// </summary>
    private bool _slowRotations;

    /// <summary>
    /// Must hold at least one unit before AnimateIn, because the coroutine picks its rarest entry
    /// and reads Length. AnimateOut resets it to null.
    /// </summary>
    public UserUnitData[] SummonedUnits { get; set; }

    void Update() {
        // Pressing Space replays the animation as a one-unit summon of the user's first owned
        // unit.
        if (Input.GetKeyDown(KeyCode.Space)) {
            SummonedUnits = new UserUnitData[] { SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units[0] };
            AnimateIn();
        }
    }

    public override void AnimateIn(float offset = 0) {
        // While the panel is visible, further calls return here, so only one AnimationCoroutine
        // runs per showing.
        if (_isShowing) return;

        _isShowing = true;

        // Scans from the top for an empty slot whose lower neighbour is filled, or slot 0. For
        // example, with four slots holding [A, B, null, null], slot 3 fails because slot 2 is
        // empty, and slot 2 is taken. If every slot is full, _stackId keeps its previous value.
        for (var i = StackablePanelStacks.Stacks.Length - 1; i >= 0; i--) {
            if (StackablePanelStacks.Stacks[i] == null &&
                (i == 0 || StackablePanelStacks.Stacks[i - 1] != null)) {
                _stackId = i;
                StackablePanelStacks.Stacks[i] = this;
                break;
            }
        }

        transform.parent = SolvaraMonoSingleton<CameraAnchor>.Instance.CenterAnchor.transform;
        // Each higher stack slot sits 50 units further along negative z. Slot 2 gives z = -600.
        transform.localPosition = new Vector3(0, 0, -500 - _stackId * 50);

        _visibleNodeGO.SetActive(false);
        _backgroundFader.gameObject.SetActive(true);
        // The fader starts clear and reaches black over 0.7s. The coroutine's first 0.7s wait
        // matches this, so the scene is reset while the screen is covered.
        _backgroundFader.color = Color.clear;
        Go.to(_backgroundFader, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.black)));

        // The handler is added only once. Without this guard, every showing would stack another
        // subscription.
        if (!_isInitialised) {
            _isInitialised = true;
            _closePanelBtn.OnClick += () => _skip = true;
        }

        StartCoroutine(AnimationCoroutine());
    }

    public override void AnimateOut(bool setInactive) {
        if (!_isShowing) return;

        _isShowing = false;
        // Frees the stack slot for the next panel. The -1 marks that no slot is held.
        if (_stackId >= 0) StackablePanelStacks.Stacks[_stackId] = null;
        _stackId = -1;
        transform.parent = null;

        // The fader goes to black first, and the visible node is hidden only once it is covered.
        // The fader then clears, and the panel is parked at (-2000, -2000).
        Tween t = Go.to(_backgroundFader, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.black)));
        t.setOnCompleteHandler((obj) => {
            _visibleNodeGO.SetActive(false);
            Tween t2 = Go.to(_backgroundFader, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.clear)));
            t2.setOnCompleteHandler((obj2) => {
                transform.localPosition = new Vector3(-2000, -2000, 0);
            });
        });

        SummonedUnits = null;
    }

    /* ANIMATION */

    private IEnumerator AnimationCoroutine() {
        _skip = false;

        // The strict > keeps the earliest of tied units, and a unit with rarity 0 is never chosen.
        UserUnitData strongestSummon = null;
        if (SummonedUnits != null) {
            var highestRarity = 0;
            for (var i = 0; i < SummonedUnits.Length; i++) {
                var unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(SummonedUnits[i].UnitNum);
                if (unitData.Rarity > highestRarity) {
                    highestRarity = unitData.Rarity;
                    strongestSummon = SummonedUnits[i];
                }
            }
        }

        UnitData unitGameData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(strongestSummon.UnitNum);

        var showRareTitle = false;
        // Rarity 5 and up uses the top tier, 4 the middle and 3 the lowest. Below 3 the text is
        // left as it was and never shown.
        if (unitGameData.Rarity >= 5) {
            _rarityTextMesh.text = "MEGA RARE!";
            showRareTitle = true;
            _rarityTextMesh.color = rare5Color1;
            _rarityTextMesh.color2 = rare5Color2;
        }
        else if (unitGameData.Rarity >= 4) {
            _rarityTextMesh.text = "SUPER RARE!";
            showRareTitle = true;
            _rarityTextMesh.color = rare4Color1;
            _rarityTextMesh.color2 = rare4Color2;
        }
        else if (unitGameData.Rarity >= 3) {
            _rarityTextMesh.text = "RARE!";
            showRareTitle = true;
            _rarityTextMesh.color = rare3Color1;
            _rarityTextMesh.color2 = rare3Color2;
        }
        // Stays hidden until the stars appear, when it pops in.
        _rarityTextMesh.gameObject.SetActive(false);

        tk2dSpriteCollectionData portraitSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(strongestSummon.UnitNum);
        if (portraitSpriteCollection != null) {
            _unitSprite.SetSprite(portraitSpriteCollection, strongestSummon.UnitNum.ToString());
            // The later rise tween moves the portrait relative to where it is, so y is reset to 0
            // to stop offsets from adding up across runs.
            Vector3 buf = _unitSprite.transform.localPosition;
            buf.y = 0;
            _unitSprite.transform.localPosition = buf;
        }
        // Clears what the last run left behind: hidden hand, unit and crack, a zero-size portal
        // and disc, and unrotated transforms.
        _slowRotations = false;
        _handNode.SetActive(false);
        _motifGlowSprite.color = SolvaraColor.Transparent;
        _portalSprite.scale = Vector3.zero;
        _portalTransform.localRotation = Quaternion.identity;
        _motifTransform.localRotation = Quaternion.identity;
        _unitNode.SetActive(false);
        _floorCrackGO.SetActive(false);
        _diskSprite.gameObject.SetActive(true);
        _diskSprite.transform.localScale = new Vector3(0, 0, 1);

        yield return new WaitForSeconds(0.7f);

        // Fades the cover away over 0.5s while the scene becomes visible underneath it.
        Go.to(_backgroundFader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.clear)));

        _visibleNodeGO.SetActive(true);

        // Rarity 4 and up starts the storm and the rare crash sound 0.7s before lower rarities get
        // their crash sound below.
        if (unitGameData.Rarity >= 4) {
            _lightningStormParticle.Play();
            tk2dUIAudioManager.Instance.Play(_summonCrashRareAudioSfx);
            tk2dUIAudioManager.Instance.FadeBgmForSeconds(8f, 0.25f);
        }

        yield return new WaitForSeconds(0.7f);

        if (unitGameData.Rarity >= 4) {
        }
        else {
            tk2dUIAudioManager.Instance.Play(_summonCrashAudioSfx);
            tk2dUIAudioManager.Instance.FadeBgmForSeconds(8f, 0.25f);
        }
        Go.to(_motifGlowSprite, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(1, 1, 0.67f, 0.32f))).setEaseType(EaseType.BackOut));

        // Rarity 3 and up bursts 150 motif particles, and lower rarities burst 50.
        if (unitGameData.Rarity >= 3) {
            _motifParticle.Emit(150);
        }
        else {
            _motifParticle.Emit(50);
        }

        // A multi-unit summon doubles the portal's target scale from 4 to 8.
        var portalScale = new Vector3(4, 4, 1);
        if (SummonedUnits.Length > 1) {
            portalScale *= 2;
        }
        Go.to(_portalSprite, 1f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(portalScale)));

        // The portal spins opposite to the motif and four times as fast (-2 against 0.5). The
        // motif starts 0.25s later.
        StartCoroutine(RotateTransformJob(_portalTransform, -2f));

        yield return new WaitForSeconds(0.25f);

        StartCoroutine(RotateTransformJob(_motifTransform, 0.5f));

        // Rarity 5 turns the portal lightning and sprite red, and rarity 4 gives cyan lightning on
        // a white portal. Only these tiers wait the extra 0.25s and swap the storm for portal
        // lightning.
        if (unitGameData.Rarity >= 5) {
            yield return new WaitForSeconds(0.25f);

            _lightningStormParticle.Stop();
            _portalLightningParticle.Play();
            _portalLightningParticle.startColor = new Color(1, 0, 0, 1);
            _portalSprite.color = new Color(1, 0, 0, 1);
        }
        else if (unitGameData.Rarity >= 4) {
            yield return new WaitForSeconds(0.25f);

            _lightningStormParticle.Stop();
            _portalLightningParticle.Play();
            _portalLightningParticle.startColor = new Color(0, 1, 1, 1);
            _portalSprite.color = new Color(1, 1, 1, 1);
        }
        else {
            _portalSprite.color = new Color(1, 1, 1, 1);
        }

        yield return new WaitForSeconds(0.75f);

        // The extra star layer plays only when more than one unit was summoned.
        if (SummonedUnits.Length > 1) {
            _multiStarParticle.Play();
        }
        _starParticle.Play();

        if (showRareTitle) {
            // Forces both title colours fully opaque in case an earlier fade left them
            // transparent.
            var curColor = _rarityTextMesh.color;
            curColor.a = 1;
            _rarityTextMesh.color = curColor;
            curColor = _rarityTextMesh.color2;
            curColor.a = 1;
            _rarityTextMesh.color2 = curColor;
            _rarityTextMesh.gameObject.SetActive(true);
            _rarityTextMesh.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
            Go.to(_rarityTextMesh.transform, 0.5f, new TweenConfig().scale(Vector3.one).setEaseType(EaseType.ElasticOut));
        }

        _diskSpriteTrailParticle.Play();
        // Rarity 1 or 2 uses disc1, 3 uses disc2, 4 uses disc3, and 5 or more uses disc4.
        _diskSprite.SetSprite("disc" + Mathf.Clamp(unitGameData.Rarity - 1, 1, 4));
        // The trail particles grow from 0 to 600 over the same 1.1s as the disc scale tween.
        StartCoroutine(ScaleParticleSizeCoroutine(_diskSpriteTrailParticle, 0, 600, 1.1f));
        _diskSprite.transform.localPosition = _diskTravelStartPoint.localPosition;
        Go.to(_diskSprite.transform, 1.1f, new TweenConfig().scale(Vector3.one).setEaseType(EaseType.ExpoIn));
        // The disc follows a spline from start through mid to the bounce point in 1s, then jumps
        // to the end point below. The spline uses world positions, while the start is set locally.
        Go.to(_diskSprite.transform, 1f, new TweenConfig().positionPath(
            new GoSpline(new[] { _diskTravelStartPoint.position, _diskTravelMidPoint.position, _diskTravelBouncePoint.position }), false, LookAtType.None).setEaseType(EaseType.QuartIn));

        yield return new WaitForSeconds(1f);

        // When the disc lands, the spins begin slowing, the portal shrinks and fades in 0.25s, and
        // the screen shakes for 0.2s.
        _slowRotations = true;
        Go.to(_portalSprite, 0.25f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(new Vector3(0, 0, 1))));
        var portalColor = _portalSprite.color;
        portalColor.a = 0;
        Go.to(_portalSprite, 0.25f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(portalColor)));

        _portalLightningParticle.Stop();
        Go.to(_diskSprite.transform, 0.1f, new TweenConfig().localPosition(_diskTravelEndPoint.localPosition));
        Go.to(_visibleNodeGO.transform, 0.2f, new TweenConfig().shake(new Vector3(50, 50, 0), ShakeType.Position));

        _floorSmashParticle.Play();
        _diskSpriteElectricParticle.Play();

        yield return new WaitForSeconds(0.05f);

        _floorCrackGO.SetActive(true);
        _floorCrackRockSprite.color = SolvaraColor.GetElementColor1(unitGameData.Elem);
        _floorCrackSprite.color = SolvaraColor.GetElementColor2(unitGameData.Elem);
        // Go.from grows the crack from zero to its current scale in 0.15s.
        Go.from(_floorCrackTransform, 0.15f, new TweenConfig().scale(new Vector3(0, 0, 1)));

        var t = Time.realtimeSinceStartup;

        // The disc stays cracked in the floor with no time limit until the close button is tapped.
        while (!_skip) {
            yield return null;
        }

        tk2dUIAudioManager.Instance.Play(_summonAppearAudioSfx);

        yield return new WaitForSeconds(0.1f);

        _diskSpriteReactionParticle.Play();

        yield return new WaitForSeconds(0.8f);

        _diskSpriteExplosionParticle.Play();
        _diskSpriteElectricParticle.Stop();

        yield return new WaitForSeconds(0.2f);

        _unitNode.SetActive(true);
        _diskSprite.gameObject.SetActive(false);
        _floorCrackGO.SetActive(false);
        _diskSpriteTrailParticle.Stop();
        var unitSpriteTween = Go.to(_unitSprite.transform, 10f, new TweenConfig().localPosition(new Vector3(0, 200, 0), true));

        _sunraysParticle.Play();
        _glowParticle.Play();

        // The tap that ended the previous wait is cleared here. The portrait then holds for up to
        // 3s of real time, or until another tap.
        _skip = false;
        t = Time.realtimeSinceStartup;
        while (!_skip && Time.realtimeSinceStartup - t < 3f) yield return null;
        // Stops the 10s rise early, so the portrait only climbs part of the 200 units.
        unitSpriteTween.destroy();
        _sunraysParticle.Stop();
        _glowParticle.Stop();

        // A multi-unit summon hands the whole array to the result panel. A single summon opens the
        // description for the chosen unit.
        if (SummonedUnits.Length > 1) {
            yield return new WaitForSeconds(0.5f);
            SolvaraMonoSingletonPanel<SummonMultiResultPanel>.Instance.SummonedUnits = SummonedUnits;
            SolvaraMonoSingletonPanel<SummonMultiResultPanel>.Instance.AnimateIn();
            AnimateOut(true);
        }
        else {
            // An existing back target is kept, and the summon panel becomes the target only when
            // none is set.
            if (SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall == null) {
                SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = SolvaraMonoSingletonPanel<SummonPanel>.Instance;
            }
            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowUserUnit;
            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.UserUnitToShow = strongestSummon;
            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.ShowShareBtn = true;

            // Records the unit number as owned, adding it only if it is not already listed.
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.AddUnitsOwnBeforeIfNotExist(strongestSummon.UnitNum);
            AnimateOut(true);
        }
    }

    /// <summary>
    /// Spins on z each frame. The rate is min(elapsed, 3)² × direction × 10 degrees, so with
    /// direction -2 it is -20°/frame at 1s and -180°/frame from 3s on. Being per frame, the rate
    /// depends on frame rate.
    /// </summary>
    private IEnumerator RotateTransformJob(Transform transform, float direction) {
        var time = Time.timeSinceLevelLoad;
        while (!_slowRotations && _isShowing) {
            transform.Rotate(new Vector3(0, 0, Mathf.Pow(Mathf.Min(Time.timeSinceLevelLoad - time, 3), 2) * direction * 10));
            yield return null;
        }
        time = Time.timeSinceLevelLoad;
        // The slowdown lasts 2.1s with a rate of (2.5 − elapsed)² × direction × 10. It falls from
        // 6.25 to 0.16 times direction × 10, which is -3.2°/frame for the portal at the end.
        while (Time.timeSinceLevelLoad - time < 2.1f && _isShowing) {
            transform.Rotate(new Vector3(0, 0, Mathf.Pow(Mathf.Max(Mathf.Min(2.5f - (Time.timeSinceLevelLoad - time), 10), 0), 2) * direction * 10));
            yield return null;
        }
        // Creeps at the final slowdown rate until z is within 1° of zero. Every loop ends once the
        // panel hides.
        while (Mathf.Abs(Mathf.DeltaAngle(transform.localRotation.eulerAngles.z, 0)) > 1f && _isShowing) {
            transform.Rotate(new Vector3(0, 0, Mathf.Pow(0.4f, 2) * direction * 10));
            yield return null;
        }
    }

    /// <summary>
    /// Counts down the duration by scaled deltaTime, one frame per step, and can overshoot by up to
    /// one frame.
    /// </summary>
    private IEnumerator WaitForSecondsCoroutine(float duration) {
        float t = duration;
        while (t > 0) {
            t -= Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Eases startSize from begin toward end with an exponential ease-in. On the last frame t can
    /// pass duration slightly.
    /// </summary>
    private IEnumerator ScaleParticleSizeCoroutine(ParticleSystem ps, float begin, float end, float duration) {
        var t = 0f;
        while (t < duration) {
            t += Time.deltaTime;
            ps.startSize = Exponential.EaseIn(t, begin, end - begin, duration);
            yield return null;
        }
    }
}
