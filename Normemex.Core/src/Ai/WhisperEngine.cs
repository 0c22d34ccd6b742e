using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Whisper.net;

namespace Normemex.Core.Ai;

/// <summary>
/// whisper.cpp through Whisper.net, with the model loaded once. If the native
/// library can't be loaded the engine reports itself unavailable instead of
/// failing on every file.
/// </summary>
public sealed class WhisperEngine : ISpeechEngine, IDisposable
{
    private readonly SpeechModel _model;
    private WhisperFactory? _factory;
    private bool _failed;
    /// <summary>
    /// One lock covers loading and transcribing, so calls run one at a time on the shared factory.
    /// </summary>
    private readonly object _lock = new();

    public WhisperEngine(SpeechModel model) => _model = model;

    /// <summary>The .bin is present and the native library loaded.</summary>
    public bool Available => _model.Installed && !_failed;

    public IReadOnlyList<SpeechSegment> Transcribe(float[] samples)
    {
        var found = new List<SpeechSegment>();

        lock (_lock)
        {
            if (_factory is null)
            {
                var path = _model.Path;
                // A missing model returns no segments without setting _failed. A later call loads
                // it once it is installed.
                if (path is null) return found;
                try { _factory = WhisperFactory.FromPath(path); }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    // The native library may not be where Whisper.net looks;
                    // try the copy in this program's runtimes folder once
                    // before giving up for good.
                    Diagnostics.Shared.Note($"speech: first load failed: {e.Message}");
                    try
                    {
                        var native = NativeLibraryBesideProgram();
                        // This throw lands in the catch below, so having no copy beside the
                        // program also marks the engine failed.
                        if (native is null) throw;
                        Whisper.net.LibraryLoader.RuntimeOptions.LibraryPath = native;
                        _factory = WhisperFactory.FromPath(path);
                    }
                    catch (Exception e2) when (e2 is not OutOfMemoryException)
                    {
                        // From here on Available is false for this instance. Loading is not tried
                        // again.
                        _failed = true;
                        Diagnostics.Shared.Note($"speech: the speech model could not be loaded: {e2.Message}");
                        return found;
                    }
                }
            }

            // At 4 cores this gives 3 threads, at 16 it gives 8, at 32 it gives 12, and at 1 it
            // gives 1.
            var threads = Math.Max(1, Math.Max(Math.Min(8, Environment.ProcessorCount - 1),
                                               Math.Min(12, Environment.ProcessorCount / 2)));

            // A processor is built per call. Segments arrive in order and are collected into
            // found.
            using var processor = _factory.CreateBuilder()
                .WithLanguageDetection()
                .WithThreads(threads)
                .WithSegmentEventHandler(s => found.Add(
                    new SpeechSegment(s.Start.TotalSeconds, s.End.TotalSeconds, s.Text)))
                .Build();

            processor.Process(samples);
        }

        return found;
    }

    /// <summary>whisper.dll in a runtimes folder beside the program, or null.</summary>
    private static string? NativeLibraryBesideProgram()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var dirs = new List<string> { AppContext.BaseDirectory };
        var exe = Environment.ProcessPath;
        if (exe is not null)
        {
            var dir = Path.GetDirectoryName(exe);
            if (dir is not null) dirs.Add(dir);
        }
        return dirs.Select(dir => Path.Combine(dir, "runtimes", "win-x64", "whisper.dll"))
                   .FirstOrDefault(File.Exists);
    }

    public void Dispose()
    {
        // Taking the lock waits for a running transcription. A later Transcribe loads the factory
        // again.
        lock (_lock) { _factory?.Dispose(); _factory = null; }
    }
}
