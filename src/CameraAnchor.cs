/// <summary>
/// The scene's camera anchors that panels parent themselves to: CenterAnchor at the middle of
/// the screen for dialogs and stacked panels, UnstackablePanelAnchor for full-screen panels.
/// </summary>
public class CameraAnchor : SolvaraMonoSingleton<CameraAnchor>
{
	public tk2dCameraAnchor CenterAnchor;
	public tk2dCameraAnchor UnstackablePanelAnchor;
}
