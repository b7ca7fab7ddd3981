// Stand-in for Prime31's Facebook plug-in events (FacebookManager) and error type (P31Error). The events are raised,
// inside a frame, by the sign-in stand-in FacebookSignIn (FacebookSignIn.cs).
using System;

namespace Prime31
{
	public static class FacebookManager
	{
		public static event Action sessionOpenedEvent;
		public static event Action<P31Error> loginFailedEvent;
		public static event Action<P31Error> dialogFailedEvent;
		public static event Action<string> dialogCompletedWithUrlEvent;

		internal static void SessionOpened() { if (sessionOpenedEvent != null) sessionOpenedEvent(); }
		internal static void LoginFailed(P31Error e) { if (loginFailedEvent != null) loginFailedEvent(e); }
		internal static void DialogFailed(P31Error e) { if (dialogFailedEvent != null) dialogFailedEvent(e); }
		internal static void DialogCompleted(string json) { if (dialogCompletedWithUrlEvent != null) dialogCompletedWithUrlEvent(json); }
	}

	public class P31Error
	{
		public string message;

		public P31Error(string message) { this.message = message; }

		public override string ToString() { return message; }
	}
}
