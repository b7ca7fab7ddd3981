using UnityEngine;

/// <summary>
/// The player's aim and shot. While EnableUserInput is on and this player owns the active unit, a
/// press anywhere on the screen followed by a drag pulls back a slingshot: the arrow points the opposite way
/// and grows with the pull (held to MAX_LENGTH_OF_PULL), and the release sends the unit off that way
/// with power pull / MAX_LENGTH_OF_PULL. A pull shorter than MIN_LENGTH_OF_PULL shoots nothing. In
/// co-op and duel the aim and the shot go to the other players too. The arena AI and the tutorial
/// drive the same arrow and shot; a "shot" vector below is the launch direction times pull length.
/// </summary>
public class CoreGameInputController : SolvaraMonoSingleton<CoreGameInputController>
{
    public static readonly float MIN_LENGTH_OF_PULL = 40f;
    public static readonly float MAX_LENGTH_OF_PULL = 300f;

    public ReleaseShotEffect ReleaseShotEffect;

    /// <summary>
    /// The aiming arrow, drawn along its up axis; its y scale is the share of the longest pull.
    /// </summary>
    [SerializeField] private tk2dSprite _arrowSprite;

    private bool _enableUserInput;
    private bool _isDragging;
    private Vector2 _dragStartPos;

    /// <summary>
    /// Turning input off also drops an aim in progress.
    /// </summary>
    public bool EnableUserInput
    {
        get { return _enableUserInput; }
        set
        {
            _enableUserInput = value;
            if (!value) CancelDrag();
        }
    }

    private bool IsNetworkGame
    {
        get { return CoreGameManager.Setup.GameMode == GameModeEnum.Coop || CoreGameManager.Setup.GameMode == GameModeEnum.Duel; }
    }

    public void Init()
    {
        EnableUserInput = false;
    }

    private void Update()
    {
        if (!_enableUserInput) return;

        UserUnit unit = CoreGameManager.Instance.CurActivePlayerUnit;
        if (unit == null || unit.HasMadeMoveYet || !CoreGameManager.Instance.IsOwnerOfCurActivePlayerUnit)
        {
            if (_isDragging) CancelDrag();
            return;
        }

        Vector2 pointerPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        if (Input.GetMouseButtonDown(0))
        {
            _isDragging = true;
            _dragStartPos = pointerPos;
        }
        else if (_isDragging)
        {
            Vector2 shot = Vector3.ClampMagnitude(_dragStartPos - pointerPos, MAX_LENGTH_OF_PULL);
            if (Input.GetMouseButton(0))
            {
                ShowArrow(unit, shot);
                if (IsNetworkGame) CoreGameNetworkController.Instance.UpdateAngle(CoreGameManager.Instance.CurActivePlayerUnitIdx, shot.magnitude, Mathf.Atan2(shot.y, shot.x) * Mathf.Rad2Deg);
            }
            else
            {
                CancelDrag();
                if (shot.magnitude >= MIN_LENGTH_OF_PULL) AttackMovePlayerUnit(unit, shot);
            }
        }
    }

    /// <summary>
    /// Launches the unit along the shot with power shot length / MAX_LENGTH_OF_PULL, playing the
    /// release effect, and passes the shot to the other players unless it came from them. A zero
    /// shot only spends the unit's move.
    /// </summary>
    public void AttackMovePlayerUnit(UserUnit unit, Vector2 shot, bool sendToNetwork = true)
    {
        HideArrow();
        if (unit == null || unit.HasMadeMoveYet) return;

        float power01 = Mathf.Clamp01(shot.magnitude / MAX_LENGTH_OF_PULL);
        unit.AttackMove(shot.normalized, power01);
        if (power01 > 0f) ReleaseShotEffect.Activate(unit);
        if (sendToNetwork && IsNetworkGame) CoreGameNetworkController.Instance.ReleaseShot(shot);
    }

    /// <summary>
    /// Shows the arrow on the active unit for a shot chosen by the AI or the tutorial.
    /// </summary>
    public void AIDragArrow(Vector2 shot)
    {
        ShowArrow(CoreGameManager.Instance.CurActivePlayerUnit, Vector3.ClampMagnitude(shot, MAX_LENGTH_OF_PULL));
    }

    /// <summary>
    /// Shows the aim of the player who owns the active unit on another device; rotation is in
    /// degrees from +x.
    /// </summary>
    public void OnNetworkReceiveArrowDrag(float magnitude, float rotation)
    {
        ShowArrow(CoreGameManager.Instance.CurActivePlayerUnit, Quaternion.Euler(0f, 0f, rotation) * Vector3.right * magnitude);
    }

    public void CancelDrag()
    {
        _isDragging = false;
        HideArrow();
    }

    /// <summary>
    /// The turn's time is up: the aim is dropped and a unit that has not moved spends its move
    /// without launching, here and for the other players.
    /// </summary>
    public void ForceTurnOver()
    {
        CancelDrag();
        UserUnit unit = CoreGameManager.Instance.CurActivePlayerUnit;
        if (unit != null && !unit.HasMadeMoveYet) AttackMovePlayerUnit(unit, Vector2.zero);
    }

    private void ShowArrow(UserUnit unit, Vector2 shot)
    {
        if (unit == null || shot.magnitude < MIN_LENGTH_OF_PULL)
        {
            HideArrow();
            return;
        }
        _arrowSprite.gameObject.SetActive(true);
        Vector3 unitPos = unit.transform.position;
        _arrowSprite.transform.position = new Vector3(unitPos.x, unitPos.y, unitPos.z - 1f);
        _arrowSprite.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(shot.y, shot.x) * Mathf.Rad2Deg - 90f);
        _arrowSprite.scale = new Vector3(1f, shot.magnitude / MAX_LENGTH_OF_PULL, 1f);
    }

    private void HideArrow()
    {
        _arrowSprite.gameObject.SetActive(false);
    }
}
