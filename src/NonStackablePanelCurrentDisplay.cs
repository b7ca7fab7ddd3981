/// <summary>
/// The full-screen panel shown now, shared by every NonStackablePanel type; null when none is.
/// </summary>
public static class NonStackablePanelCurrentDisplay
{
	public static PanelBase CurrentDisplayedPanel;
}
