using System.Diagnostics;

namespace Normemex.Core;

// Notes catalog reads on the UI thread that keep the screen waiting a quarter of a second or more.
public static class UiWatch
{
	public static volatile string Doing;
	public static Func<bool> OnUiThread { get; set; }

	public readonly record struct Mark(bool Ui, long Started, string Before);

	public static Mark Begin(string kind, string caller)
	{
		// Off the UI thread, or with no hook set, returns a default mark whose Ui is false, so End
		// does nothing.
		if (!(OnUiThread?.Invoke() ?? false)) return default;
		var before = Doing;
		Doing = "catalog " + kind + " in " + caller;
		return new(true, Stopwatch.GetTimestamp(), before);
	}

	public static void End(Mark m)
	{
		if (!m.Ui) return;
		var ms = Stopwatch.GetElapsedTime(m.Started).TotalMilliseconds;
		var done = Doing;
		// Restores the outer label so nested Begin/End pairs unwind in order.
		Doing = m.Before;
		if (ms >= 250) Diagnostics.Shared.Note($"screen waited {ms:N0} ms on {done}\n{Environment.StackTrace}");
	}
}
