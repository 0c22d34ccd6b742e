using System.Collections.Concurrent;
using System.Diagnostics;

namespace Normemex.Core;

/// <summary>
/// Runs passes in rounds; each round works at most one batch of one pass and then picks again from
/// the top.
/// </summary>
public sealed class Scheduler : IDisposable
{
    public Scheduler(Catalog catalog) => Catalog = catalog;

    public Catalog Catalog { get; }
    public List<IPass> Passes { get; } = new();
    /// <summary>
    /// Half the cores, kept within 3 to 12: 8 cores give 4 workers and 32 give 12.
    /// </summary>
    public int Workers { get; set; } = Math.Clamp(Environment.ProcessorCount / 2, 3, 12);

    /// How many readers one drive is given at once: all workers on solid
    /// state, up to six on a network drive, three on a known spinning disk
    /// and four when the drive's kind is unknown.
    public int DriveLimit(Drive? d) => d is { SolidState: true } ? Workers
        : d is { IsNetwork: true } ? Math.Min(Workers, 6)
        : d is { SolidState: false } ? Math.Min(Workers, 3)
        : Math.Min(Workers, 4);

    /// Upper bound on the jobs pulled per batch; a pass may ask for fewer.
    public int BatchSize { get; set; } = Math.Max(24, Math.Clamp(Environment.ProcessorCount / 2, 3, 12) * 3);
    public Func<bool> OnBattery { get; set; } = () => false;   // wire in the host
    public bool PauseOnBattery { get; set; } = true;

    /// Workers run below normal priority so background work does not take
    /// over the foreground.
    public Func<ThreadStart, Thread> ThreadFactory { get; set; } = DefaultThread;

    public SchedulerState State { get; private set; } = SchedulerState.Idle;
    /// <summary>
    /// Setting it wakes the main loop; a paused loop waits with no timeout, so only this, Poke or
    /// Dispose gets it going again.
    /// </summary>
    public bool UserPaused { get => _userPaused; set { _userPaused = value; Poke(); } }
    public event Action<SchedulerState>? StateChanged;

    /// Which worker is on what, and since when.
    public IReadOnlyList<(string pass, string file, DateTime started)> Working() =>
        _working.Values.OrderBy(w => w.started).ToList();

    public event Action<string, int>? BatchDone;

    readonly AutoResetEvent _wake = new(false);
    readonly CancellationTokenSource _stop = new();
    readonly List<Thread> _threads = [];
    // The done callback runs in a finally, so a job that throws still
    // releases its turn.
    BlockingCollection<(IPass pass, Job job, Action done)>? _queue;
    readonly ConcurrentDictionary<int, (string pass, string file, DateTime started)> _working = new();
    DateTime _lastStillRunning = DateTime.UtcNow;      // so diagnostics shows movement
    readonly Dictionary<string, DateTime> _lastRan = new();   // passes take turns
    long _turn;                                                 // every other turn goes by least-recently-run
    volatile bool _userPaused;

    /// Least recently run first; ties keep their original order.
    public static List<string> FairOrder(IReadOnlyList<string> names, IReadOnlyDictionary<string, DateTime> lastRan) =>
        [.. names.Select((n, i) => (n, i))
            .OrderBy(x => lastRan.TryGetValue(x.n, out DateTime t) ? t : DateTime.MinValue).ThenBy(x => x.i).Select(x => x.n)];

    /// Urgent passes first, each group in its original order.
    public static List<IPass> UrgentFirst(IReadOnlyList<IPass> order)
    {
        // A pass whose Urgent throws counts as not urgent.
        List<IPass> urgent = [.. order.Where(SafeUrgent)];
        return urgent.Count == 0 ? [.. order] : [.. urgent.Concat(order.Where(p => !urgent.Contains(p)))];
    }

    /// <summary>
    /// A pass whose Urgent getter throws is not allowed to break the ordering of the others.
    /// </summary>
    static bool SafeUrgent(IPass p) { try { return p.Urgent; } catch (Exception) { return false; } }

    static Thread DefaultThread(ThreadStart body)
    {
        var t = new Thread(body)
        {
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "Normemex pass",
        };
        if (OperatingSystem.IsWindows()) t.SetApartmentState(ApartmentState.STA);
        return t;
    }

    public void Start()
    {
        // A second Start does nothing once the scheduler thread exists.
        if (_loop is not null) return;
        // The queue must exist before any worker starts, since each worker reads it straight away.
        _queue = [];
        // There is at least one worker even when Workers is zero or negative.
        for (int i = 0; i < Math.Max(1, Workers); i++)
        {
            Thread t = ThreadFactory(WorkerLoop);
            _threads.Add(t);
            t.Start();
        }
        _loop = new Thread(MainLoop) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Normemex scheduler" };
        _loop.Start();
    }
    Thread? _loop;
    public void Poke() => _wake.Set();

    void SetState(SchedulerState s)
    {
        if (s == State) return;
        State = s;
        StateChanged?.Invoke(s);
    }

    void WorkerLoop()
    {
        // Ends once Dispose completes adding and the queue has drained.
        foreach ((IPass pass, Job job, Action done) in _queue!.GetConsumingEnumerable())
        {
            // Keyed by thread, so each worker has at most one entry.
            int me = Environment.CurrentManagedThreadId;
            _working[me] = (pass.Name, job.Drive.Name + "/" + job.File.Path, DateTime.UtcNow);
            try { pass.Process(job); }
            // One file never takes down the worker or the loop.
            catch (Exception ex) { Trace.WriteLine($"{pass.Name}: {job.File.Path}: {ex.Message}"); Diagnostics.Shared.Note($"{pass.Name}: {job.File.Path}: {ex.GetType().Name}: {ex.Message}"); }
            finally { _working.TryRemove(me, out _); done(); }
        }
    }

    void MainLoop()
    {
        CancellationToken ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            if (UserPaused)
            {
                SetState(new SchedulerState(null, 0, "Paused"));
                _wake.WaitOne();
                continue;
            }
            if (PauseOnBattery && SafeBattery())
            {
                SetState(new SchedulerState(null, 0, "Paused while on battery"));
                // Battery state is checked again every 30 seconds, or sooner on Poke.
                _wake.WaitOne(TimeSpan.FromSeconds(30));
                continue;
            }

            bool didWork = false;
            // On even turns the order is least-recently-run; urgent passes go first except on
            // every fourth turn. Turns 1 to 3 put urgent passes first, and turn 4 uses the plain
            // fair order.
            _turn++;
            // A snapshot, so passes added meanwhile wait for the next round.
            List<IPass> passes = [.. Passes];
            List<IPass> order = _turn % 2 == 0
                ? [.. FairOrder([.. passes.Select(p => p.Name)], _lastRan).Select(n => passes.First(p => p.Name == n))]
                : passes;
            // Urgency is not every turn: a pass that is always urgent would
            // otherwise keep the others from ever being asked.
            if (_turn % 4 != 0) order = UrgentFirst(order);
            foreach (IPass pass in order)
            {
                if (ct.IsCancellationRequested) break;
                if (UserPaused) break;                        // stop between batches
                // Only a pass that found work is stamped, and the round restarts so the order is
                // worked out afresh.
                if (RunBatch(pass) > 0) { didWork = true; _lastRan[pass.Name] = DateTime.UtcNow; break; }
            }

            if (!didWork)
            {
                SetState(SchedulerState.Idle);
                // Sleeps until IdleWait passes or something calls Poke.
                _wake.WaitOne(IdleWait);
            }
        }
        // Only this thread deals to the queue, so adding ends here, once no batch is being dealt.
        _queue?.CompleteAdding();
    }
    public TimeSpan IdleWait { get; set; } = TimeSpan.FromSeconds(20);

    /// Pulls one batch from the pass and works it: on the workers once
    /// started, inline otherwise. Returns how many jobs the batch held.
    public int RunBatch(IPass pass)
    {
        IReadOnlyList<Job> jobs;
        // A pass that throws while picking counts as having no work this round.
        try { jobs = pass.NextJobs(Math.Min(BatchSize, pass.MaxBatch)); }
        catch (Exception pickErr) { Trace.WriteLine(pass.Name + ": " + pickErr.Message); return 0; }
        if (jobs.Count == 0) return 0;
        SetState(new SchedulerState(pass.Name, jobs.Count, null));

        // Before Start there are no workers, so jobs run on the caller's thread and each failure
        // is only traced.
        if (_queue is null) { foreach (Job j in jobs) try { pass.Process(j); } catch (Exception ex) { Trace.WriteLine(ex.Message); } }
        else
        {
            // A pass that reads its files gets the tightest limit among the
            // drives in the batch; one that does not may use every worker.
            int limit = pass.ReadsDrive
                ? jobs.Select(j => j.Drive).DistinctBy(d => d.Id).Min(DriveLimit)
                : Workers;
            // A limit of zero still lets one job through.
            using var turns = new SemaphoreSlim(Math.Max(1, limit));
            using var done = new CountdownEvent(jobs.Count);
            foreach (Job j in jobs)
            {
                // Waiting for a turn stops the dealing, not the working:
                // everything already dealt keeps running.
                turns.Wait();
                // The callback releases the turn before it signals, so the next job can be dealt
                // while the count is still falling.
                _queue.Add((pass, j, () => { turns.Release(); done.Signal(); }));
            }
            // Blocks until the whole batch is done, so batches never overlap and the semaphore and
            // countdown outlive every callback.
            done.Wait();
        }
        BatchDone?.Invoke(pass.Name, jobs.Count);

        // A long unattended run leaves a trace in diagnostics at most once
        // every five minutes.
        if (DateTime.UtcNow - _lastStillRunning > TimeSpan.FromMinutes(5))
        { _lastStillRunning = DateTime.UtcNow; Diagnostics.Shared.Note("still running · " + pass.Name); }
        return jobs.Count;
    }

    /// <summary>
    /// Ignores turns and urgency: each round starts again at the first pass in Passes. Returns the
    /// total number of jobs run.
    /// </summary>
    public int RunUntilIdle(CancellationToken ct = default)
    {
        var total = 0;
        while (!ct.IsCancellationRequested)
        {
            var ran = 0;
            foreach (var p in Passes) { ran = RunBatch(p); if (ran > 0) break; }
            if (ran == 0) break;
            total += ran;
        }
        return total;
    }

    /// <summary>
    /// A battery check that throws is read as being on mains power.
    /// </summary>
    bool SafeBattery() { try { return OnBattery(); } catch { return false; } }

    /// <summary>
    /// The scheduler thread finishes the batch it is dealing, and workers finish what is queued
    /// and then leave their loop.
    /// </summary>
    public void Dispose() { _stop.Cancel(); _wake.Set(); }

}
