/*
 * Computes a short content fingerprint for finding copies: a SHA-256 over the file length plus
 * either the whole content or three 64 KiB samples, cut to 32 hex characters. HashPass picks
 * unhashed files of at least MinSize on mounted, unpaused drives whose size is shared by another
 * file, hashes them and stores the result in files.hash. DuplicateSet describes a group of
 * matching files and the bytes its extra copies use.
 */
using System.Security.Cryptography;

namespace Normemex.Core;

public static class SampleHash
{
    public const int SampleBytes = 65536;
    /// <summary>
    /// MinSize is 4 × SampleBytes, so every file HashPass selects exceeds 3 × SampleBytes and takes
    /// the sampled path.
    /// </summary>
    public const long MinSize = 262144;

    public static string Compute(string path)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                                     bufferSize: 1, FileOptions.RandomAccess);
        return Compute(f);
    }

    public static string Compute(Stream s)
    {
        var size = s.Length;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Prefixing the length keeps files whose samples match but whose sizes differ apart.
        sha.AppendData(BitConverter.GetBytes(size));
        var buf = new byte[SampleBytes];

        void Sample(long at)
        {
            s.Position = Math.Max(0, Math.Min(at, size));
            int read = 0, n;
            // Read may return fewer bytes than asked, so this loops until the buffer is full or
            // the stream ends.
            while (read < buf.Length && (n = s.Read(buf, read, buf.Length - read)) > 0)
                read += n;
            sha.AppendData(buf, 0, read);
        }

        // Files up to 196,608 bytes are hashed whole.
        if (size <= 3 * SampleBytes)
        {
            s.Position = 0;
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0) sha.AppendData(buf, 0, n);
        }
        else
        {
            Sample(0);
            // For 1,000,000 bytes the samples start at 0, 467,232 and 934,464.
            Sample(size / 2 - SampleBytes / 2);
            Sample(size - SampleBytes);
        }
        // 32 hex characters are the first 16 bytes of the digest.
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant()[..32];
    }
}

public sealed class HashPass : IPass
{
    public Catalog Catalog { get; }
    public string Name => "copies";

    public HashPass(Catalog catalog) { Catalog = catalog; }

    public IReadOnlyList<Job> NextJobs(int limit)
    {
        if (Catalog.Tier < LicenseTier.Pro) return Array.Empty<Job>();
        var rows = Catalog.Read(db =>
            db.Query($"""
                SELECT f.* FROM files f JOIN drives d ON d.id = f.drive_id
                WHERE f.is_dir = 0 AND f.pkg = 0 AND f.hash IS NULL AND d.is_mounted = 1 AND d.paused = 0 AND f.size >= ? {Catalog.NotScanningSql("f.drive_id")}
                  AND f.size IN (SELECT size FROM files WHERE is_dir = 0 AND size >= ? GROUP BY size HAVING count(*) > 1)
                ORDER BY f.size DESC LIMIT ?
                """, SampleHash.MinSize, SampleHash.MinSize, limit).Select(FileRecord.From).ToList(), "NextJobs");
        if (rows.Count == 0) return Array.Empty<Job>();
        var drives = Catalog.Drives().ToDictionary(d => d.Id);
        // Rows whose drive vanished between the two reads are dropped.
        return rows.Where(f => drives.ContainsKey(f.DriveId)).Select(f => new Job(f, drives[f.DriveId])).ToList();
    }

    public void Process(Job job)
    {
        var path = job.FullPath;
        if (path == null) return;
        try
        {
            var hash = SampleHash.Compute(path);
            // A successful hash clears any earlier read failure for the file.
            Catalog.Write(db => db.Execute("UPDATE files SET hash = ? WHERE id = ?", hash, job.File.Id), "Process");
            Catalog.ClearReadFailure(job.File.Id);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An empty hash lets the pass move past the file instead of retrying it forever.
            Catalog.Write(db => db.Execute(
                "UPDATE files SET hash = '' WHERE id = ?",
                job.File.Id), "Process");
            // A read failure is recorded only when the file is still there.
            if (e is IOException && File.Exists(path))
                Catalog.RecordReadFailure(job.File.Id, job.Drive.Id, e.Message);
        }
    }
}

public sealed record DuplicateSet(long Size, string Hash, int Copies, int DriveCount, int MostOnOneDrive, bool Reviewed)
{
    /// <summary>
    /// Three copies of 1,000,000 bytes give 2,000,000 wasted bytes.
    /// </summary>
    public long Wasted => Size * (Copies - 1);
}
