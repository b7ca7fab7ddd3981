/// <summary>
/// Depths of the battle layers; a smaller z draws nearer the camera, so ground puddles lie under
/// pick-ups, pick-ups under the enemies and the enemies under the player's units.
/// </summary>
public static class LayerGuide
{
	public const float GROUND_DEPOSITS_Z_POS = -1f;
	public const float DEPOSITS_Z_POS = -2f;
	public const float BOSS_UNITS_Z_POS = -2.5f;
	public const float CREEP_UNITS_Z_POS = -3f;
	public const float PLAYER_UNITS_Z_POS = -4f;
}
