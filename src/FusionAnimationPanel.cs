/*
 * Plays a full-screen result sequence after units are combined. AnimateIn claims a panel stack
 * slot, fades the screen to black and starts FusionAnimationCoroutine, which shows the main
 * portrait, flies material portraits into it, and reveals a title. It then counts experience up or
 * swaps to the evolved unit, and floats text for skills that changed. The caller must set
 * MainUnitInitialClone, MainUnitFused, MaterialUnitsNum and Multiplier before AnimateIn, because
 * the coroutine reads them all. The _skip flag, set by the skip button, shortens every later wait
 * and loop. AnimateOut closes the panel, which the background button allows only once the
 * coroutine has finished.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;

public class FusionAnimationPanel : StackablePanel<FusionAnimationPanel>
{
  public GameObject VisibleNodeGO;
  
  public tk2dUIItem BackgroundBtn;
  public tk2dUIItem SkipBtn;
  
  /// <summary>
  /// Hidden template that is cloned once per material unit. The clones share its parent and are
  /// destroyed when the sequence ends.
  /// </summary>
  public FusionAnimationMaterialUnitItem MaterialUnitItemTemplate;
  
  public tk2dTextMesh TitleTextMesh;
  public tk2dTextMesh MultiplierTextMesh;
  public tk2dSprite UnitSprite;
  public tk2dSprite UnitSpriteShadow;
  
  public ParticleSystem FusionParticleSystem;
  public ParticleSystem FlareParticleSystem;
  public ParticleSystem BackgroundParticleSystem;
  
  public UnitStatsPane StatsPane;
  /// <summary>
  /// Template for the rising skill lines. Its clones are parented to the portrait and kept until
  /// AnimateOut destroys them.
  /// </summary>
  public tk2dTextMesh SkillUpTextMesh;
  public ParticleSystem SkillUpTextEffectParticleSystem;
  
  [SerializeField]
  AudioClip _animationSfx = null;
  
  /// <summary>
  /// A copy of the main unit as it was before fusion. The coroutine rewrites its Exp and bless
  /// values to animate the stats pane toward MainUnitFused.
  /// </summary>
  [NonSerialized]
  public UserUnitData MainUnitInitialClone;
  [NonSerialized]
  public UserUnitData MainUnitFused;
  [NonSerialized]
  public int[] MaterialUnitsNum;
  [NonSerialized]
  public float Multiplier = 1f;
  
  /// <summary>
  /// Set by the skip button and cleared when each sequence starts. It makes WaitForSecondsCoroutine
  /// return at once and breaks the material loops.
  /// </summary>
  bool _skip;
  /// <summary>
  /// Stays false until the coroutine's last step, so a background click cannot close the panel
  /// mid-animation.
  /// </summary>
  bool _enableInput;
  bool _isInitialised;
  
  /// <summary>
  /// Skill text clones that outlive the coroutine. They are destroyed under the black fade in
  /// AnimateOut.
  /// </summary>
  List<GameObject> _objectsToCleanUp = new List<GameObject>(10);
  
  public override void AnimateIn(float offset = 0)
  {
    if (_isShowing)
    {
      return;
    }
    _isShowing = true;
    
    // Scans from the top for the highest empty slot whose slot below is filled, or slot 0. With
    // stacks [A, null, null], index 2 fails because slot 1 is empty, so index 1 is taken. If no
    // slot qualifies, _stackId is left unchanged.
    for (int c = StackablePanelStacks.Stacks.Length-1; c >= 0; --c)
    {
      if (StackablePanelStacks.Stacks[c] == null &&
          (c == 0 ||
          StackablePanelStacks.Stacks[c-1] != null))
      {
        _stackId = c;
        StackablePanelStacks.Stacks[c] = this;
        break;
      }
    }
    
    transform.parent = SolvaraMonoSingleton<CameraAnchor>.Instance.CenterAnchor.transform;
    // Each stack level moves the panel 50 units further along negative z. Slot 1, for example,
    // lands at z = -550.
    transform.localPosition = new Vector3(0f, 0f, -500f - _stackId * 50f);
    
    VisibleNodeGO.SetActive(false);
    _backgroundFader.gameObject.SetActive(true);
    _backgroundFader.color = Color.clear;
    Go.to(_backgroundFader, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.black)));
    
    // Handlers are attached only on the first show, so repeated AnimateIn calls do not stack
    // duplicate click delegates.
    if (!_isInitialised)
    {
      _isInitialised = true;
      
      BackgroundBtn.OnClick += delegate()
      {
        if (_enableInput)
        {
          AnimateOut(true);
        }
      };
      
      SkipBtn.OnClick += delegate()
      {
        _skip = true;
      };
    }
    
    StartCoroutine(FusionAnimationCoroutine());
  }
  public override void AnimateOut(bool setInactive)
  {
    if (!_isShowing)
    {
      return;
    }
    _isShowing = false;
    // Frees the claimed slot so the next panel's scan in AnimateIn can reuse it.
    if (_stackId >= 0) StackablePanelStacks.Stacks[_stackId] = null;
    _stackId = -1;
    transform.parent = null;
    
    // Fades to black, then hides the content and destroys the skill texts while the screen is
    // covered. It then fades back to clear and parks the panel off-screen at (-2000, -2000).
    Tween colorTween = Go.to(_backgroundFader, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.black)));
    colorTween.setOnCompleteHandler(delegate(AbstractTween obj) 
    {
      BackgroundParticleSystem.Stop();
      VisibleNodeGO.SetActive(false);
      for (int c = 0; c < _objectsToCleanUp.Count; ++c)
      {
        Destroy(_objectsToCleanUp[c]);
      }
      _objectsToCleanUp.Clear();
      
      Tween colorTween2 = Go.to(_backgroundFader, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.clear)));
      colorTween2.setOnCompleteHandler(delegate(AbstractTween obj2) 
      {
        transform.localPosition = new Vector3(-2000f, -2000f, 0f);
      });
    });
    
    // Checked right away, before the fade callbacks run, because both unit references are nulled
    // just below. An evolved unit opens its description panel, whose back button returns to the
    // inventory.
    if (MainUnitFused.UnitNum != MainUnitInitialClone.UnitNum)
    {
      SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowUserUnit;
      SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.UserUnitToShow = MainUnitFused;
      SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.AnimateIn();
      SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance;
    }
    
    MainUnitInitialClone = null;
    MainUnitFused = null;
  }
  
  /// <summary>
  /// Plays the whole sequence. Steps are spaced with yields, so input and skip state can change
  /// between them. Skippable waits go through WaitForSecondsCoroutine.
  /// </summary>
  IEnumerator FusionAnimationCoroutine()
  {
    _enableInput = false;
    _skip = false;
    
    UnitData fusedGameUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(MainUnitInitialClone.UnitNum);
    // Evolution is detected purely by a change of unit number between the pre-fusion copy and the
    // fused unit.
    bool isEvolving = MainUnitInitialClone.UnitNum != MainUnitFused.UnitNum;
    if (isEvolving)
    {
      // Rarity is read from the data looked up by the initial unit's number. Rarity 4 or more
      // gives "ULTRA RARE", 3 gives "MEGA RARE", 2 gives "RARE", and anything lower gives
      // "SUCCESS!".
      if (fusedGameUnitData.Rarity >= 4)
      {
        TitleTextMesh.text = "ULTRA RARE";
        MultiplierTextMesh.text = string.Empty;
      }
      else if (fusedGameUnitData.Rarity >= 3)
      {
        TitleTextMesh.text = "MEGA RARE";
        MultiplierTextMesh.text = string.Empty;
      }
      else if (fusedGameUnitData.Rarity >= 2)
      {
        TitleTextMesh.text = "RARE";
        MultiplierTextMesh.text = string.Empty;
      }
      else
      {
        TitleTextMesh.text = "SUCCESS!";
        MultiplierTextMesh.text = string.Empty;
      }
    }
    else
    {
      if (Multiplier > 2.9f)
      {
        TitleTextMesh.text = "FANTASTIC!";
        MultiplierTextMesh.text = "EXP 3X";
      }
      else if (Multiplier > 1.9f)
      {
        TitleTextMesh.text = "EXCELLENT!";
        MultiplierTextMesh.text = "EXP 2X";
      }
      else if (Multiplier > 1.4f)
      {
        TitleTextMesh.text = "GREAT!";
        MultiplierTextMesh.text = "EXP 1.5X";
      }
      else
      {
        TitleTextMesh.text = "SUCCESS!";
        MultiplierTextMesh.text = string.Empty;
      }
    }
    
    Vector3 buf = Vector3.zero;
    
    tk2dSpriteCollectionData portraitSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(MainUnitInitialClone.UnitNum);
    if (portraitSpriteCollection != null)
    {
      UnitSprite.SetSprite(portraitSpriteCollection, MainUnitInitialClone.UnitNum.ToString());
      
      buf = UnitSpriteShadow.scale;
      // Scales the shadow's width to 1.2 times the portrait's bounds width, whatever the shadow
      // sprite's own size is. The same scaling is repeated after an evolution swaps the portrait.
      buf.x = UnitSprite.CurrentSprite.boundsData[1].x/UnitSpriteShadow.CurrentSprite.boundsData[1].x*1.2f;
      UnitSpriteShadow.scale = buf;
    }
    
    // Shows the stats of the unit before fusion first. Later updates move them toward the fused
    // values.
    StatsPane.UpdateUIWithAddition(fusedGameUnitData, MainUnitInitialClone);
    
    TitleTextMesh.gameObject.SetActive(false);
    MultiplierTextMesh.gameObject.SetActive(false);
    MaterialUnitItemTemplate.gameObject.SetActive(false);
    SkillUpTextMesh.text = string.Empty;
    SkipBtn.gameObject.SetActive(true);
    
    // Plain WaitForSeconds here matches the 0.7 s fade to black and cannot be shortened by
    // skipping.
    yield return new WaitForSeconds(0.7f);
    
    VisibleNodeGO.gameObject.SetActive(true);
    BackgroundParticleSystem.Play();
    Go.to(_backgroundFader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.clear)));
    
    yield return new WaitForSeconds(0.5f);
    
    tk2dUIAudioManager.Instance.FadeBgmForSeconds(7f, 0.25f);
    tk2dUIAudioManager.Instance.Play(_animationSfx);
    
    // Each material gets a z 0.1 lower than the previous one, so overlapping portraits never share
    // a depth.
    float depth = -5f;
    
    List<FusionAnimationMaterialUnitItem> evolveMats = new List<FusionAnimationMaterialUnitItem>(MaterialUnitsNum.Length);
    for (int c = 0; c < MaterialUnitsNum.Length; ++c)
    {
      if (_skip)
      {
        break;
      }
      
      portraitSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(MaterialUnitsNum[c]);
      if (portraitSpriteCollection != null)
      {
        FusionAnimationMaterialUnitItem item = Instantiate(MaterialUnitItemTemplate) as FusionAnimationMaterialUnitItem;
        item.gameObject.SetActive(true);
        item.transform.parent = MaterialUnitItemTemplate.transform.parent;
        
        item.UnitSprite.SetSprite(portraitSpriteCollection, MaterialUnitsNum[c].ToString());
        
        evolveMats.Add(item);
        
        buf = item.transform.localPosition;
        // Spreads the items evenly across 800 units centred on 0, using integer division. With 3
        // materials, 800/4 = 200 gives x = -200, 0, 200. With 2 materials, 800/3 = 266 gives x =
        // -134, 132.
        buf.x = (c+1)*((800)/(MaterialUnitsNum.Length+1)) - 400;
        buf.y = UnityEngine.Random.Range(40f, 680f);
        buf.z = depth;
        depth -= 0.1f;
        item.transform.localPosition = buf;
        
        buf.x = 0.66f;
        buf.y = 0.66f;
        buf.z = 0.66f;
        item.UnitSprite.scale = buf;
        Go.to(item.UnitSprite, 1f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(buf)).setEaseType(EaseType.ElasticOut));
        
        buf = item.Flare.transform.localPosition;
        // Puts the flare at half the portrait height, multiplied by the same 0.66 factor applied
        // to the portrait's scale.
        buf.y = item.UnitSprite.CurrentSprite.boundsData[1].y/2f*0.66f;
        item.Flare.transform.localPosition = buf;
        
        buf = item.UnitSprite.CurrentSprite.boundsData[1];
        // Scales the flare so its width covers the portrait's larger side, starting at half that
        // and springing to full. A 200x300 portrait with a 100-wide flare gives a scale of 3,
        // starting at 1.5.
        float size = Mathf.Max(buf.x, buf.y);
        buf.y = buf.x = size/item.Flare.CurrentSprite.boundsData[1].x;
        buf.z = 1;
        item.Flare.scale = buf*0.5f;
        Go.to(item.Flare, 1f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(buf)).setEaseType(EaseType.ElasticOut));
        
        // Go.from fades the portrait and flare in from transparent to their current colours.
        Go.from(item.UnitSprite, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(SolvaraColor.Transparent)));
        Go.from(item.Flare, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(SolvaraColor.Transparent)));
        
        // Items are staggered by 0.3 s only when there is more than one material.
        if (MaterialUnitsNum.Length > 1) 
        { 
          yield return StartCoroutine(WaitForSecondsCoroutine(0.3f));
        }
      }
    }
    
    yield return StartCoroutine(WaitForSecondsCoroutine(0.7f));
    
    // The target is the main portrait's world position. Each item keeps its own z, so the depth
    // order holds while they converge.
    buf = UnitSprite.transform.position;
    for (int c = 0; c < evolveMats.Count; ++c)
    {
      if (_skip)
      {
        break;
      }
      
      buf.z = evolveMats[c].transform.position.z;
      Go.to(evolveMats[c].transform, 0.7f, new TweenConfig().position(buf).scale(Vector3.one*0.5f).setEaseType(EaseType.QuartIn));
      Go.to(evolveMats[c].UnitSprite, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(SolvaraColor.Transparent)).setEaseType(EaseType.ExpoIn));
      Go.to(evolveMats[c].Flare, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(SolvaraColor.Transparent)).setEaseType(EaseType.ExpoIn));
      
      // Staggers launches by 0.15 s, with no wait after the last item.
      if (evolveMats.Count > 1 && c != evolveMats.Count-1) 
      { 
        yield return StartCoroutine(WaitForSecondsCoroutine(0.15f));
      }
    }
    
    yield return StartCoroutine(WaitForSecondsCoroutine(0.5f));
    
    // The fusion particle burst is left out entirely when the sequence is being skipped.
    if (!_skip)
    {
      FusionParticleSystem.Play();
    }
    
    if (isEvolving)
    {
      // From here on, fusedGameUnitData describes the evolved unit. The skill strings and level
      // calculations below use it.
      fusedGameUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(MainUnitFused.UnitNum);
      
      yield return StartCoroutine(WaitForSecondsCoroutine(0.5f));
      
      FlareParticleSystem.Play();
      
      yield return StartCoroutine(WaitForSecondsCoroutine(1f));
      
      StatsPane.UpdateUIWithAddition(fusedGameUnitData, MainUnitFused);
      
      portraitSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(MainUnitFused.UnitNum);
      if (portraitSpriteCollection != null)
      {
        UnitSprite.SetSprite(portraitSpriteCollection, MainUnitFused.UnitNum.ToString());
        
        buf = UnitSpriteShadow.scale;
        buf.x = UnitSprite.CurrentSprite.boundsData[1].x/UnitSpriteShadow.CurrentSprite.boundsData[1].x*1.2f;
        UnitSpriteShadow.scale = buf;
      }
      
      // Emits an immediate burst of 200 particles and restarts continuous emission to mark the new
      // portrait.
      BackgroundParticleSystem.Emit(200);
      BackgroundParticleSystem.Play();
      
      yield return StartCoroutine(WaitForSecondsCoroutine(1f));
    }
    
    float duration = 1f;
    // Both texts fade in and spring up together. The title goes from 0.6 to 1.3 starting at time
    // 0. The multiplier goes from 0.3 to 1 starting 0.5 s later.
    TweenFlow titleTweenFlow = new TweenFlow();
    TitleTextMesh.scale = new Vector3(0.6f, 0.6f, 1f);
    MultiplierTextMesh.scale = new Vector3(0.3f, 0.3f, 1f);
    TitleTextMesh.gameObject.SetActive(true);
    MultiplierTextMesh.gameObject.SetActive(true);
    titleTweenFlow.insert(0, SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(TitleTextMesh.gameObject, duration, 0f, 1f, null, 0, true));
    titleTweenFlow.insert(0, Go.to(TitleTextMesh, duration, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dTextMeshScaleTweenProperty(new Vector3(1.3f, 1.3f, 1f))).setEaseType(EaseType.ElasticOut)));
    titleTweenFlow.insert(0.5f, SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(MultiplierTextMesh.gameObject, duration, 0f, 1f, null, 0, true));
    titleTweenFlow.insert(0.5f, Go.to(MultiplierTextMesh, duration, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dTextMeshScaleTweenProperty(Vector3.one)).setEaseType(EaseType.ElasticOut)));
    titleTweenFlow.play();
    
    yield return StartCoroutine(WaitForSecondsCoroutine(0.7f));
    
    // With displayInitial false, every string shows the fused unit's level; the initial unit is
    // used only to decide which skills changed. They are built before the bless values are
    // copied below, so a blessing gain is still detected.
    string[] skillsThatLeveled = ConstructSkillStringsThatLeveled(false, fusedGameUnitData, MainUnitInitialClone, MainUnitFused);
    
    // From now on, the clone's only difference from the fused unit in this panel is Exp. The stats
    // pane can then animate experience alone.
    MainUnitInitialClone.AtkBless = MainUnitFused.AtkBless;
    MainUnitInitialClone.HpBless = MainUnitFused.HpBless;
    MainUnitInitialClone.SpdBless = MainUnitFused.SpdBless;
    MainUnitInitialClone.RecBless = MainUnitFused.RecBless;
    
    if (!isEvolving)
    {
      int initialExp = MainUnitInitialClone.Exp;
      int expGained = MainUnitFused.Exp-initialExp;
      // Both levels use the post-fusion unit data's curve and cap. The gap between them sets how
      // long the count-up lasts.
      int initialLvl = MainUnitInitialClone.CalculateCurLvl(fusedGameUnitData.ExpCurve, fusedGameUnitData.MaxLvl);
      int fusedLvl = MainUnitFused.CalculateCurLvl(fusedGameUnitData.ExpCurve, fusedGameUnitData.MaxLvl);
      
      // Snaps the title animation to its end so it does not overlap the count-up.
      titleTweenFlow.complete();
      
      // Uses 0.8 s per level crossed plus one, limited to 1–6 s. Gaining 2 levels gives 2.4 s.
      // Gaining none gives 0.8 s, raised to 1 s. Gaining 10 gives 8.8 s, cut to 6 s.
      float tweenDuration = Mathf.Clamp(0.8f*(fusedLvl-initialLvl+1), 1f, 6f);
      float timePassed = 0f;
      
      while (timePassed < tweenDuration)
      {
        if (_skip)
        {
          // Skipping jumps the lerp to t = 1, so Exp lands exactly on the fused value in a single
          // frame.
          timePassed = tweenDuration;
        }
        else
        {
          timePassed += Time.deltaTime;
        }
        
        // Exp is interpolated from the starting value and rounded to an integer each frame, then
        // the pane is refreshed.
        MainUnitInitialClone.Exp = initialExp + Mathf.RoundToInt(Mathf.Lerp(0f, expGained, timePassed/tweenDuration));
        StatsPane.UpdateUIWithAddition(fusedGameUnitData, MainUnitInitialClone);
        
        yield return null;
      }
    }
    
    if (skillsThatLeveled.Length > 0)
    {
      List<AbstractTween> textMeshTweens = new List<AbstractTween>(5);
      
      buf = Vector3.zero;
      buf.z = -0.1f;
      for (int c = 0; c < skillsThatLeveled.Length; ++c)
      {
        if (c > 0)
        {
          yield return StartCoroutine(WaitForSecondsCoroutine(0.5f));
        }
        
        tk2dTextMesh newTextMesh = Instantiate(SkillUpTextMesh) as tk2dTextMesh;
        newTextMesh.text = skillsThatLeveled[c];
        newTextMesh.transform.parent = UnitSprite.transform;
        // Each new line starts 0.1 further forward in z than the last. It then rises by 600 - c*50
        // relative to its start, so the first line rises 600 and the second 550, which stacks
        // them.
        newTextMesh.transform.localPosition = buf;
        buf.z -= 0.1f;
        // When skipping, the fade-in is not created, so the text appears at the template's alpha
        // straight away.
        if (!_skip)
        {
          textMeshTweens.Add(SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(newTextMesh.gameObject, 0.4f, 0f, 1f, null, 0, true));
        }
        textMeshTweens.Add(Go.to(newTextMesh.transform, 1.2f, new TweenConfig().localPosition(new Vector3(0, 600f - c*50, 0), true).setEaseType(EaseType.QuintOut)));
        
        _objectsToCleanUp.Add(newTextMesh.gameObject);
      }
      
      yield return StartCoroutine(WaitForSecondsCoroutine(1.2f));
      
      // Forces every text tween to its final state, in case the wait above was cut short by
      // skipping.
      for (int c = 0; c < textMeshTweens.Count; ++c)
      {
        textMeshTweens[c].complete();
      }
    }
    
    FlareParticleSystem.Stop();
    FusionParticleSystem.Stop();
    
    // Only the material items are destroyed here. The skill texts are destroyed later in
    // AnimateOut.
    for (int c = 0; c < evolveMats.Count; ++c)
    {
      Destroy(evolveMats[c].gameObject);
    }
    
    SkipBtn.gameObject.SetActive(false);
    // From this point a background click runs AnimateOut.
    _enableInput = true;
  }
  
  /// <summary>
  /// Builds one "name Lv n" line per skill that leveled or was replaced between initialUnit and
  /// finalUnit. A skill counts as replaced when the two units' data hold different skill names.
  /// Names always come from gameUnitData. displayInitial chooses whose level number is printed.
  /// </summary>
  string[] ConstructSkillStringsThatLeveled(bool displayInitial, UnitData gameUnitData, UserUnitData initialUnit, UserUnitData finalUnit)
  {
    List<string> skillsThatLeveled = new List<string>(5);
    UserUnitData userUnitToDisplay;
    if (displayInitial)
    {
      userUnitToDisplay = initialUnit;
    }
    else
    {
      userUnitToDisplay = finalUnit;
    }
    UnitData initialGameUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(initialUnit.UnitNum);
    UnitData finalGameUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(finalUnit.UnitNum);
    if (finalUnit.SSLvl > initialUnit.SSLvl || !initialGameUnitData.SS.Equals(finalGameUnitData.SS))
    {
      skillsThatLeveled.Add(gameUnitData.SS + " Lv " + userUnitToDisplay.SSLvl);
    }
    
    if (finalUnit.FSLvl > initialUnit.FSLvl || !initialGameUnitData.FS.Equals(finalGameUnitData.FS))
    {
      skillsThatLeveled.Add(gameUnitData.FS + " Lv " + userUnitToDisplay.FSLvl);
    }
    
    if (gameUnitData.Passives != null)
    {
      for (int c = 0; c < finalGameUnitData.Passives.Length; ++c)
      {
        // A passive counts if its level rose. It also counts if its index lies past the end of the
        // initial unit's passive list, meaning it is newly gained through evolution.
        if (finalUnit.GetPSLvl(c) > initialUnit.GetPSLvl(c))
        {
          skillsThatLeveled.Add(gameUnitData.Passives[c] + " Lv " + userUnitToDisplay.GetPSLvl(c));
        }
        else if (c >= initialGameUnitData.Passives.Length)
        {
          skillsThatLeveled.Add(gameUnitData.Passives[c] + " Lv " + userUnitToDisplay.GetPSLvl(c));
        }
      }
    }
    
    int initialBlessTotal = initialUnit.HpBless+initialUnit.AtkBless+initialUnit.SpdBless+initialUnit.RecBless;
    int finalBlessTotal = finalUnit.HpBless+finalUnit.AtkBless+finalUnit.SpdBless+finalUnit.RecBless;
    // Bless gains are shown as a single combined level. For example, bless totals going from 2 to
    // 5 print "Spark's Blessing Lv 5" when displayInitial is false. A gain from 0 prints nothing
    // when displayInitial is true.
    if (finalBlessTotal > initialBlessTotal)
    {
      if (initialBlessTotal > 0)
      {
        if (displayInitial)
        {
          skillsThatLeveled.Add("Spark's Blessing Lv " + initialBlessTotal);
        }
        else
        {
          skillsThatLeveled.Add("Spark's Blessing Lv " + finalBlessTotal);
        }
      }
      else if (!displayInitial)
      {
        skillsThatLeveled.Add("Spark's Blessing Lv " + finalBlessTotal);
      }
    }
    
    return skillsThatLeveled.ToArray();
  }
  
  /// <summary>
  /// Counts down by frame time and stops early as soon as _skip is set. A skip press therefore
  /// collapses every remaining wait that uses this helper.
  /// </summary>
  IEnumerator WaitForSecondsCoroutine(float duration)
  {
    float timePassed = duration;
    while (timePassed > 0f && !_skip)
    {
      timePassed -= Time.deltaTime;
      yield return null;
    }
  }
}
