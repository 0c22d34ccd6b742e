namespace Normemex.Core.Ai;

/// <summary>Turns speech into timed text; the speech pass hands it the soundtrack a chunk at a time.</summary>
public interface ISpeechEngine
{
    /// <summary>False while the engine cannot listen (no model, or it would not load), so the pass waits.</summary>
    bool Available { get; }

    /// <summary>What was said in 16 kHz mono samples, in order, with times from the start of the samples.</summary>
    IReadOnlyList<SpeechSegment> Transcribe(float[] samples);
}
