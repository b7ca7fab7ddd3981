/*
 * Singleton front end that starts each battle title animation and returns its coroutine so callers
 * can yield until it finishes. Most methods just forward to an inspector-assigned animation. A few
 * first copy the wave, stage or unit values that the animation will display.
 */
using UnityEngine;

public class UITurnTitleController : SolvaraMonoSingleton<UITurnTitleController> {
	[SerializeField]
	BaseTitleAnimation _startGameAnimation;
	[SerializeField]
	BaseTitleAnimation _playerTurnAnimation;
	[SerializeField]
	BaseTitleAnimation _enemyTurnAnimation;
	[SerializeField]
	UINextWaveTitleAnimation _nextWaveAnimation;
	[SerializeField]
	BaseTitleAnimation _bossWarningAnimation;
	[SerializeField]
	BaseTitleAnimation _gameWonAnimation;
	[SerializeField]
	UIGameOverTitleAnimation _gameOverAnimation;
	[SerializeField]
	UIActivateSSTitleAnimation _activateSSAnimation;
	[SerializeField]
	UIPvpStartTitleAnimation _startPvpAnimation;


	public UIActivateSSTitleAnimation ActivateSSAnimation { get { return _activateSSAnimation; } }

	public Coroutine ShowStageStart() {
		return _startGameAnimation.Activate();
	}
	
	public Coroutine ShowNextWave() {
		// The shown wave is one more than the manager's WaveNumber; for example, 0 is shown as
		// wave 1 of the stage's wave count.
		_nextWaveAnimation.TotalWaves = CoreGameManager.Setup.StageData.CreepWaves.Length;
		_nextWaveAnimation.WaveNumber = CoreGameManager.Instance.WaveNumber + 1;
		return _nextWaveAnimation.Activate();
	}
	
	public Coroutine ShowNextTurn() {
		return _playerTurnAnimation.Activate();
	}

	public Coroutine ShowEnemyTurn() {
		return _enemyTurnAnimation.Activate();
	}

	public Coroutine ShowBossWarning() {
		return _bossWarningAnimation.Activate();
	}

	public Coroutine ShowGameWon(System.Action onComplete = null) {
		return _gameWonAnimation.Activate(onComplete);
	}

	public Coroutine ShowGameOver(System.Action onComplete = null) {
		return _gameOverAnimation.Activate(onComplete);
	}

	public Coroutine ShowGameRevive() {
		// Reviving plays the game-over title's Deactivate instead of a separate animation.
		return _gameOverAnimation.Deactivate();
	}

	public Coroutine ShowPvpStart() {
		return _startPvpAnimation.Activate();
	}

	public Coroutine ShowActivateSS(UnitEntity unit) {
		// The unit id, super skill title and element must be set before Activate so the animation
		// shows this unit.
		_activateSSAnimation.UnitId = unit.AssignedUnitData.Id;
		_activateSSAnimation.SkillTitle = unit.AssignedUnitData.SS;
		_activateSSAnimation.Element = unit.AssignedUnitData.Elem;
		return _activateSSAnimation.Activate();
	}

	void Update () {
		// With no build condition, pressing H replays the player-turn title at any time.
		if (Input.GetKeyDown(KeyCode.H)) {
			ShowNextTurn();
		}
	}
}
