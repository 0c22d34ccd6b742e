namespace Normemex.Core.Ai;

/// <summary>
/// One spoken passage and when it started and ended, in seconds.
/// </summary>
public sealed record SpeechSegment(double T0, double T1, string Text);
