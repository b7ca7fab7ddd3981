/*
 * Shows the end-of-match screen for a player-versus-player game. AnimateIn hides other open
 * panels, wires the buttons once, then runs StartAnimationCoroutine. That coroutine fills in the
 * player's name, unit icons and league, and picks victory or defeat by whether Team1CurHP is above
 * zero. After half a second it starts parallel count-up coroutines for rating and earnings, then
 * reveals the OK button. Tapping the background while OK is hidden doubles Time.timeScale to speed
 * this up. OK resets the speed, stops the fireworks loop through the shared _stopFireworks flag,
 * may show a review prompt, then leaves the game.
 */
using UnityEngine;
using System.Collections;
using ArabicSupport;

public class PvpEndPanel : StackablePanel<PvpEndPanel> 
{
	//=================================================================================
	// UNITY EDITOR FIELDS
	//=================================================================================
	
	[SerializeField]
	GameObject _askForReviewPrefab;
	
	[SerializeField]
	ParticleSystem _fireworksParticleSystem;

	[SerializeField]
	GameObject _victoryTitleGO;

	[SerializeField]
	Transform _victoryFlareTransform;

	[SerializeField]
	Transform _victoryFlare2Transform;

	[SerializeField]
	tk2dSprite _victoryTitleSprite;
	[SerializeField]
	GameObject _defeatTitleGO;

	[SerializeField]
	tk2dSprite _defeatTitleSprite;

	[SerializeField]
	tk2dTextMesh _player1Name;

	[SerializeField]
	TeamPanelUnitIcon[] _player1UnitIcons;

	[SerializeField]
	tk2dSprite _player1LeagueIcon;

	[SerializeField]
	tk2dTextMesh _player1LeagueTextmesh;

	//=================================================
	/// Rating
	/// 
	[SerializeField]
	tk2dTextMesh _player1RatingTextMesh;

	[SerializeField]
	tk2dTextMesh _player1RatingChangeTextMesh;

	[SerializeField]
	SolvaraProgressBar _player1RatingProgressBar;

	[SerializeField]
	ParticleSystem _leagueUpParticleSystem;

	[SerializeField]
	ParticleSystem _leagueDownParticleSystem;

	//=================================================

	[SerializeField]
	tk2dTextMesh _coinsTextmesh;

	[SerializeField]
	tk2dTextMesh _gemsTextmesh;

	[SerializeField]
	tk2dTextMesh _gloryTextmesh;

	[SerializeField]
	tk2dTextMesh _staminaTextmesh;

	[SerializeField]
	tk2dUIItem _okBtn;

	[SerializeField]
	tk2dUIItem _bgBtn;

	[SerializeField]
	AudioClip _expIncreaseSfx;

	[SerializeField]
	AudioClip[] _fireworkSfxs;
	/// <summary>
	/// Guards the one-time setup in AnimateIn; without it each showing would append "_Arabic" to
	/// the title sprite names again and subscribe the button handlers again, so one OK click would
	/// start several leave coroutines.
	/// </summary>
	private bool _isInitialised;
	/// <summary>
	/// Set by the OK handler and checked by FireworksCoroutine before each burst, so fireworks stop
	/// after the wait in progress.
	/// </summary>
	private bool _stopFireworks;

	//===================================================================================
	// PUBLIC METHODS
	//===================================================================================

	public override void AnimateIn (float offset = 0)
	{
		// Every stacked panel that is showing, and the current non-stacked panel, is animated out
		// first so the results screen is the only menu shown.
		for (int i = 0; i < StackablePanelStacks.Stacks.Length; i++)
		{
			if(StackablePanelStacks.Stacks[i] != null)
			{
				if(StackablePanelStacks.Stacks[i].IsShowing)
				{
					StackablePanelStacks.Stacks[i].AnimateOut(true);
				}

			}
		}
	
		if(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null)
		{
			NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.AnimateOut(true);
		}
	
		base.AnimateIn (offset);
		

		// Runs on the first AnimateIn only, after the base call, so the title sprites and button
		// events are set once per panel instance.
		if(!_isInitialised)
		{
			_isInitialised = true;
		
			Language playerLanguage = SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage;
		
			if(playerLanguage == Language.Arabic)
			{
				// Builds the Arabic sprite names from the current sprite names plus "_Arabic", so
				// the sprite collection must hold entries with those names.
				_victoryTitleSprite.SetSprite(_victoryTitleSprite.CurrentSprite.name + "_Arabic");
				_defeatTitleSprite.SetSprite(_defeatTitleSprite.CurrentSprite.name + "_Arabic");
			}
			_okBtn.OnClick += HandleOkBtnClicked;
			_bgBtn.OnDown += HandleBgOnDown;
		
		}
		
		// The result animation starts again on every AnimateIn.
		StartCoroutine(StartAnimationCoroutine());
	}

	void HandleOkBtnClicked()
	{
		// Disabling the button stops a second click from starting another leave coroutine.
		_okBtn.enabled = false;
		_stopFireworks = true;
		
		StartCoroutine(WaitForSubmitGameBeforeLeavingGameCoroutine());

		// Resets the speed in case a background tap doubled it before OK was pressed.
		Time.timeScale = 1;
	}

	void HandleBgOnDown()
	{
		// No speed-up is applied while team 1's HP is below zero.
		if(CoreGameManager.Instance.Team1CurHP < 0)
		{
			return;
		}

		if(_okBtn.gameObject.activeSelf)
		{
			// ok btn is enabled, means the player can press it to exit already,
			// so there is no need to speed up the animation.
			return;
		}

		if(!_isShowing)
		{
			return;
		}

		// Doubling the time scale makes the WaitForSeconds pauses and the Time.deltaTime count-ups
		// run twice as fast; StartAnimationCoroutine sets it back to 1 at its end, and so does OK.
		Time.timeScale = 2;

	}
	
	private IEnumerator WaitForSubmitGameBeforeLeavingGameCoroutine()
	{
		// The review prompt appears only after a win, at a player level above 8, and once the
		// hibernate timestamp is earlier than the server time; the game is left only after that
		// panel stops showing.
		if(CoreGameManager.Instance.Team1CurHP > 0 &&
		   SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.CalculateCurLvl() > 8 &&
		   SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.AskForReviewHibernateTimestamp 
		   < SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp)
		{
			Object.Instantiate(_askForReviewPrefab);
			SolvaraMonoSingletonPanel<AskForReviewPanel>.Instance.AnimateIn();
			while(SolvaraMonoSingletonPanel<AskForReviewPanel>.Instance.IsShowing)
			{
				yield return null;
			}
		}

		CoreGameManager.Instance.LeaveGame();
	}

	private IEnumerator StartAnimationCoroutine()
	{
		_okBtn.gameObject.SetActive(false);
		
		_player1Name.text = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name;

		// Slots beyond the team's starting units, or with a null unit, get the "blank" sprite from
		// the Queen icon collection and no level text.
		for(int i = 0; i < _player1UnitIcons.Length; i++)
		{
			if(i >= CoreGameManager.Setup.Team1StartingUnits.Length || CoreGameManager.Setup.Team1StartingUnits[i] == null)
			{
				tk2dSpriteCollectionData spriteCol = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(UnitParentBase.Queen);
				_player1UnitIcons[i].IconSprite.SetSprite(spriteCol, "blank");
				_player1UnitIcons[i].LevelTextMesh.text = string.Empty;
				continue;
			}

			tk2dSpriteCollectionData spriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(CoreGameManager.Setup.Team1StartingUnits[i].UnitNum);
			_player1UnitIcons[i].IconSprite.SetSprite(spriteCollection, CoreGameManager.Setup.Team1StartingUnits[i].UnitNum.ToString());

			UnitData unitGameData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(CoreGameManager.Setup.Team1StartingUnits[i].UnitNum);
			// The level comes from the unit's experience against that unit type's exp curve,
			// capped by its max level.
			int lvl = CoreGameManager.Setup.Team1StartingUnits[i].CalculateCurLvl(unitGameData.ExpCurve, unitGameData.MaxLvl);
			_player1UnitIcons[i].LevelTextMesh.text = "Lv " + lvl;
		}

		// The index is clamped to the last entry, so in the top league "next" is the top tier
		// itself; with 5 tiers and MyLeague 4, min(5, 4) picks index 4.
		ArenaWeeklyRewards nextLeague = 
			SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[Mathf.Min(
			SolvaraMonoSingleton<ArenaService>.Instance.MyLeague + 1, 
			SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count-1)];

		_player1RatingTextMesh.text = SolvaraMonoSingleton<ArenaService>.Instance.MyRating + "/" + nextLeague.ReqRating;
		// The float cast keeps the division from truncating: rating 750 over ReqRating 1000 gives
		// 0.75.
		_player1RatingProgressBar.Value = (float) SolvaraMonoSingleton<ArenaService>.Instance.MyRating / nextLeague.ReqRating;
		
		if(CoreGameManager.Instance.Team1CurHP > 0)
		{
			_player1RatingChangeTextMesh.text = "+0";
		}
		else
		{
			_player1RatingChangeTextMesh.text = "-0";
		}

		_player1LeagueIcon.SetSprite("iconLeague" + SolvaraMonoSingleton<ArenaService>.Instance.MyLeague);
		_player1LeagueTextmesh.text = SolvaraMonoSingleton<ArenaService>.Instance.LeagueToString(SolvaraMonoSingleton<ArenaService>.Instance.MyLeague); 

		_coinsTextmesh.text = "0";
		_staminaTextmesh.text = "0";
		_gemsTextmesh.text = "0";
		_gloryTextmesh.text = "0";
		
		int pointsUserGained = 0;
		
		// The point change comes from the current arena game; a win also spins two flares in
		// opposite directions without end (iterations -1) and starts the fireworks.
		if(CoreGameManager.Instance.Team1CurHP > 0)
		{
			pointsUserGained = SolvaraMonoSingleton<ArenaService>.Instance.CurArenaGame.RatingIfWin;
			_defeatTitleGO.SetActive(false);
			_victoryTitleGO.SetActive(true);
			
			Go.to(_victoryFlareTransform, 10f, new TweenConfig().localRotation(new Vector3(0, 0, -360), false).setIterations(-1));
			Go.to(_victoryFlare2Transform, 10f, new TweenConfig().localRotation(new Vector3(0, 0, 360), false).setIterations(-1));
			
			StartCoroutine(FireworksCoroutine());

		}
		else
		{
			pointsUserGained = SolvaraMonoSingleton<ArenaService>.Instance.CurArenaGame.RatingIfLose;
			_defeatTitleGO.SetActive(true);
			_victoryTitleGO.SetActive(false);
		}
		
		yield return new WaitForSeconds(0.5f);
		float duration = 1.3f;
		
		
		// All count-ups start in the same frame with the same duration, so they finish together;
		// rating counts from its value at the start of the match.
		StartCoroutine(AnimatePvpPointsTextmeshToValueCoroutine(SolvaraMonoSingleton<ArenaService>.Instance.MyRatingAtStartOfMatch, 
		                                                        pointsUserGained, 
		                                                        duration));
		
		StartCoroutine(AnimateTextmeshToValueCoroutine(_coinsTextmesh, CoreGameManager.Earnings.CoinsEarned, duration));
		StartCoroutine(AnimateTextmeshToValueCoroutine(_staminaTextmesh, CoreGameManager.Earnings.StaminaEarned, duration));
		StartCoroutine(AnimateTextmeshToValueCoroutine(_gemsTextmesh, CoreGameManager.Earnings.GemsEarned, duration));
		StartCoroutine(AnimateTextmeshToValueCoroutine(_gloryTextmesh, CoreGameManager.Earnings.ValorEarned, duration));

		if(CoreGameManager.Instance.Team1CurHP > 0)
		{
			StartCoroutine(PlayTextIncreaseSfxCoroutine(duration));
		}
		
		// Waits out the count-ups, then restores normal speed and shows OK one frame later.
		yield return new WaitForSeconds(duration);
		
		Time.timeScale = 1;
		yield return null;
		
		_okBtn.gameObject.SetActive(true);
		
	}
	
	private IEnumerator FireworksCoroutine()
	{
		// Only x and y are randomised below, so z keeps the particle system's starting local
		// depth.
		Vector3 pos = _fireworksParticleSystem.transform.localPosition;
		int audioClipCurIdx = 0;
		
		while(!_stopFireworks)
		{
			// The integer overload excludes the max, giving 3 to 5 bursts per round.
			int bursts = Random.Range(3, 6);
			
			for(int i = 0; i < bursts && !_stopFireworks; i++)
			{
				pos.x = Random.Range(-400f, 400f);
				pos.y = Random.Range(-550f, 550f);
				
				_fireworksParticleSystem.transform.localPosition = pos;
				_fireworksParticleSystem.Play();
				
				// Play the next fireworks sfx in turn
				if(audioClipCurIdx >= _fireworkSfxs.Length)
				{
					audioClipCurIdx = 0;
				}
				
				// Clips play in turn, wrapping to the first after the last.
				tk2dUIAudioManager.Instance.Play(_fireworkSfxs[audioClipCurIdx]);
				audioClipCurIdx++;
				
				yield return new WaitForSeconds(Random.Range(0.5f, 0.7f));
			}
			
			// These are float arguments, so the pause between rounds is anywhere from 1 to 2
			// seconds.
			yield return new WaitForSeconds(Random.Range(1, 2f));
		}
	}
	
	private IEnumerator PlayTextIncreaseSfxCoroutine(float duration)
	{
		float t = 0;
		float lastTimePlayedExpUpSound = 0;
		
		while(t < duration)
		{
			t += Time.deltaTime;
			// A new play starts only once a full clip length has passed since the last one, so
			// sounds do not stack; t uses scaled deltaTime to match the count-up's length.
			if(Time.time - lastTimePlayedExpUpSound > _expIncreaseSfx.length)
			{
				// Hacky code to avoid overlap of exp sound because they are on top of each other.
				
				tk2dUIAudioManager.Instance.Play(_expIncreaseSfx);
				lastTimePlayedExpUpSound = Time.time;
			}
			
			yield return null;
		}
		
	}

	/// <summary>
	/// Scans tiers from highest down; a tier counts when the player's rank is within its ReqRank
	/// (or it has ReqRank 0) and initialRating reaches its ReqRating. Tiers with ReqRating 0, 500,
	/// 1000 and no rank limits put 700 at index 1; no match leaves 0.
	/// </summary>
	private IEnumerator AnimatePvpPointsTextmeshToValueCoroutine(int initialRating, int delta, float duration)
	{
		float t = 0;
		float val = 0;
		int intBuf = 0;
		// Starts at -1 so that a first rounded value of 0 still refreshes the texts.
		int displayedValue = -1;
		int curLeagueIdx = 0;

		for(int i = SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count-1; i >= 0; i--)
		{
			ArenaWeeklyRewards tier = SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[i];
			
			if(SolvaraMonoSingleton<ArenaService>.Instance.MyRank <= tier.ReqRank || 
				tier.ReqRank == 0)
			{
				if(initialRating >= tier.ReqRating)
				{
					curLeagueIdx = i;
					break;
				}
			}
		}

		ArenaWeeklyRewards nextLeague = 
			SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[Mathf.Min(curLeagueIdx+1, SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count-1)];

		ArenaWeeklyRewards curLeague = 
			SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[Mathf.Min(curLeagueIdx, SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count-1)];
		
		while(t < duration)
		{
			t += Time.deltaTime;
			// Mathf.Lerp clamps t/duration to 1, so the last frame lands exactly on delta even
			// when t overshoots.
			val = Mathf.Lerp(0, delta, t / duration);
			intBuf = Mathf.RoundToInt(val);
			
			if(displayedValue != intBuf)
			{
				displayedValue = intBuf;

				// Promotion needs the rating to pass strictly above the next tier's ReqRating and
				// the next tier's rank limit to be absent or above the player's rank: from 980
				// with delta 30 and next ReqRating 1000, intBuf 21 gives 1001 and promotes. At
				// most one tier changes per new value.
				if(delta > 0 && 
				   initialRating + intBuf > nextLeague.ReqRating && 
				   curLeagueIdx < SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count - 1 &&
				   (nextLeague.ReqRank <= 0 || SolvaraMonoSingleton<ArenaService>.Instance.MyRank < nextLeague.ReqRank)
				   )
				{
					curLeagueIdx++;
					curLeague = SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[Mathf.Min(curLeagueIdx, SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count-1)];
					nextLeague = 
						SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[Mathf.Min(curLeagueIdx+1, SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count-1)];
					
					_leagueUpParticleSystem.Play();
					
					_player1LeagueIcon.SetSprite("iconLeague" + curLeagueIdx);
					_player1LeagueTextmesh.text = SolvaraMonoSingleton<ArenaService>.Instance.LeagueToString(curLeagueIdx); 
				}
				// Demotion compares against curLeague, the floor of the current tier.
				if(delta < 0 && 
				   initialRating + intBuf < curLeague.ReqRating && 
				   curLeagueIdx > 0)
				{
					// Demotion has no rank check: from 1010 with floor 1000 and delta -20, intBuf
					// -11 gives 999 and drops one tier.
					curLeagueIdx--;
					curLeague = SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[Mathf.Min(curLeagueIdx, SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count-1)];
					nextLeague = 
						SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[Mathf.Min(curLeagueIdx+1, SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count-1)];
					
					_leagueDownParticleSystem.Play();
					
					_player1LeagueIcon.SetSprite("iconLeague" + curLeagueIdx);
					_player1LeagueTextmesh.text = SolvaraMonoSingleton<ArenaService>.Instance.LeagueToString(curLeagueIdx);
				}

				// Negative numbers already carry their minus sign from ToString, so only zero and
				// gains get a "+".
				_player1RatingChangeTextMesh.text = (intBuf >= 0 ? "+" + intBuf : intBuf.ToString());
				// The shown rating is clamped at 0 even when the loss would go below it.
				_player1RatingTextMesh.text = Mathf.Max(initialRating + intBuf, 0) + "/" + nextLeague.ReqRating;
				
				tk2dUIAudioManager.Instance.Play(_expIncreaseSfx);
			}
			
			// Uses the unrounded value for a smooth fill, as the share of the current tier's span:
			// floor 500, next 1000 and rating 750 give 0.5.
			_player1RatingProgressBar.Value = (initialRating + val - curLeague.ReqRating) / (nextLeague.ReqRating - curLeague.ReqRating); 

			yield return null;
		}
	}
	
	/// <summary>
	/// Counts a text mesh up from 0 to value over duration, writing the rounded number each frame;
	/// Lerp's clamp makes the last frame show value exactly.
	/// </summary>
	private IEnumerator AnimateTextmeshToValueCoroutine(tk2dTextMesh textmesh, int value, float duration)
	{
		float t = 0;
		float val = 0;
		
		while(t < duration)
		{
			t += Time.deltaTime;
			val = Mathf.Lerp(0, value, t / duration);
			textmesh.text = Mathf.RoundToInt(val).ToString();
			
			yield return null;
		}
	}
	
}
