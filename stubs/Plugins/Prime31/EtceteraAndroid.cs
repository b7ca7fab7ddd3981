// Stand-in for Prime31's Etcetera plug-in (Android): only the immersive-mode switch the game calls; it keeps the
// last value (there is no system bar here to hide).
public static class EtceteraAndroid
{
	internal static bool ImmersiveMode;

	public static void enableImmersiveMode(bool shouldEnable)
	{
		ImmersiveMode = shouldEnable;
	}
}
