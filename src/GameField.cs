using UnityEngine;

/// <summary>
/// The battlefield: a 1080 x 1340 area in the field's local space (units, creeps and pickups are
/// its children), framed by four walls, with the stage background behind. Backgrounds are prefabs
/// loaded from Resources "backgrounds/" by a stage's BgPrefab name.
/// </summary>
public class GameField : SolvaraMonoSingleton<GameField>
{
    public static readonly float FIELD_WIDTH = 1080f;
    public static readonly float FIELD_HEIGHT = 1340f;
    private static readonly float WALL_THICKNESS = 200f;
    private static readonly float BG_Z_POS = 50f;

    /// <summary>
    /// Time a new wave's background takes to scroll in; creeps appear 70% of the way through.
    /// </summary>
    public static float BgTweenDuration = 1.5f;

    private WallEntity[] _walls = new WallEntity[0];
    private GameObject _background;
    private AbstractTween _shakeTween;

    /// <summary>
    /// Frames the field with its walls, each pushing back towards the inside.
    /// </summary>
    public void Initialise()
    {
        Vector2 sideSize = new Vector2(WALL_THICKNESS, FIELD_HEIGHT + 2f * WALL_THICKNESS);
        Vector2 endSize = new Vector2(FIELD_WIDTH + 2f * WALL_THICKNESS, WALL_THICKNESS);
        _walls = new WallEntity[] {
            CreateWall("LeftWall", new Vector2(-WALL_THICKNESS / 2f, FIELD_HEIGHT / 2f), sideSize, Vector2.right),
            CreateWall("RightWall", new Vector2(FIELD_WIDTH + WALL_THICKNESS / 2f, FIELD_HEIGHT / 2f), sideSize, -Vector2.right),
            CreateWall("BottomWall", new Vector2(FIELD_WIDTH / 2f, -WALL_THICKNESS / 2f), endSize, Vector2.up),
            CreateWall("TopWall", new Vector2(FIELD_WIDTH / 2f, FIELD_HEIGHT + WALL_THICKNESS / 2f), endSize, -Vector2.up)
        };
    }

    private WallEntity CreateWall(string wallName, Vector2 center, Vector2 size, Vector2 pushAxis)
    {
        GameObject go = new GameObject(wallName);
        go.layer = LayerMask.NameToLayer("CoreGameEntity");
        go.transform.parent = transform;
        go.transform.localPosition = center;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(size.x, size.y, WALL_THICKNESS);
        box.isTrigger = true;
        WallEntity wall = go.AddComponent<WallEntity>();
        wall.PushAxis = pushAxis;
        return wall;
    }

    public WallEntity GetColliderWallEntity(Collider other)
    {
        for (int i = 0; i < _walls.Length; i++)
        {
            if (_walls[i] != null && other == _walls[i].collider) return _walls[i];
        }
        return null;
    }

    public void SetBackground(string bgPrefab)
    {
        if (_background != null) Destroy(_background);
        _background = CreateBackground(bgPrefab, 0f);
    }

    /// <summary>
    /// The old background scrolls down out of view while the new one follows it in from above.
    /// </summary>
    public void TweenToNewBackground(string bgPrefab)
    {
        GameObject oldBg = _background;
        _background = CreateBackground(bgPrefab, FIELD_HEIGHT);
        Go.to(_background.transform, BgTweenDuration, new TweenConfig().localPosition(new Vector3(0f, 0f, BG_Z_POS)).setEaseType(EaseType.QuadInOut));
        if (oldBg != null)
        {
            Go.to(oldBg.transform, BgTweenDuration, new TweenConfig().localPosition(new Vector3(0f, -FIELD_HEIGHT, BG_Z_POS)).setEaseType(EaseType.QuadInOut).onComplete(t => Destroy(oldBg)));
        }
    }

    private GameObject CreateBackground(string bgPrefab, float y)
    {
        GameObject bg = Instantiate(Resources.Load("backgrounds/" + bgPrefab)) as GameObject;
        bg.transform.parent = transform;
        bg.transform.localPosition = new Vector3(0f, y, BG_Z_POS);
        return bg;
    }

    /// <summary>
    /// Shakes the whole field by up to magnitude units for 0.3 s; a running shake is finished first
    /// so shakes never add up.
    /// </summary>
    public void ShakeField(float magnitude)
    {
        CancelShake();
        _shakeTween = Go.to(transform, 0.3f, new TweenConfig().shake(new Vector3(magnitude, magnitude), ShakeType.Position, 0, true));
    }

    public void CancelShake()
    {
        if (_shakeTween != null && _shakeTween.state == TweenState.Running) _shakeTween.complete();
    }
}
