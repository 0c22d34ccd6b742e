using Microsoft.Data.Sqlite;

namespace Normemex.Core;

/// <summary>
/// The local SQLite catalog: drives, their files and everything the passes learn about them.
/// One connection serves every thread; reads and writes take turns on it, and each write runs
/// in a transaction of its own.
/// </summary>
public sealed partial class Catalog : IDisposable
{
    const string Schema = """
        PRAGMA journal_mode = WAL;
        CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS drives (
            id INTEGER PRIMARY KEY, uuid TEXT, fingerprint TEXT NOT NULL DEFAULT '', top_level TEXT,
            name TEXT NOT NULL DEFAULT '', color TEXT NOT NULL DEFAULT 'blue', filesystem TEXT NOT NULL DEFAULT '',
            total_bytes INTEGER NOT NULL DEFAULT 0, used_bytes INTEGER NOT NULL DEFAULT 0,
            first_seen REAL NOT NULL DEFAULT 0, last_seen REAL NOT NULL DEFAULT 0, last_indexed REAL,
            mount_path TEXT, is_mounted INTEGER NOT NULL DEFAULT 0, file_count INTEGER NOT NULL DEFAULT 0,
            scan_gen INTEGER NOT NULL DEFAULT 0, ocr_enabled INTEGER NOT NULL DEFAULT 1,
            tags_enabled INTEGER NOT NULL DEFAULT 1, paused INTEGER NOT NULL DEFAULT 0, remote_url TEXT,
            folder_path TEXT, media_name TEXT, protocol TEXT, solid_state INTEGER, trash_bytes INTEGER,
            trash_checked REAL, faces_enabled INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE IF NOT EXISTS files (
            id INTEGER PRIMARY KEY, drive_id INTEGER NOT NULL, path TEXT NOT NULL, parent TEXT NOT NULL DEFAULT '',
            name TEXT NOT NULL, ext TEXT NOT NULL DEFAULT '', size INTEGER NOT NULL DEFAULT 0,
            modified REAL NOT NULL DEFAULT 0, created REAL NOT NULL DEFAULT 0, kind TEXT,
            is_dir INTEGER NOT NULL DEFAULT 0, pkg INTEGER NOT NULL DEFAULT 0, hash TEXT,
            duration REAL, width INTEGER, height INTEGER, scan_gen INTEGER NOT NULL DEFAULT 0,
            pass_thumb INTEGER NOT NULL DEFAULT 0, pass_text INTEGER NOT NULL DEFAULT 0,
            pass_ocr INTEGER NOT NULL DEFAULT 0, pass_tags INTEGER NOT NULL DEFAULT 0,
            pass_vec INTEGER NOT NULL DEFAULT 0, pass_scene INTEGER NOT NULL DEFAULT 0,
            pass_speech INTEGER NOT NULL DEFAULT 0, pass_faces INTEGER NOT NULL DEFAULT 0,
            pass_meta INTEGER NOT NULL DEFAULT 0,
            UNIQUE (drive_id, path));
        CREATE INDEX IF NOT EXISTS files_parent ON files (drive_id, parent);
        CREATE INDEX IF NOT EXISTS files_copies ON files (size, hash);
        CREATE TABLE IF NOT EXISTS scanning (drive_id INTEGER PRIMARY KEY);
        CREATE TABLE IF NOT EXISTS ignored (key TEXT PRIMARY KEY, name TEXT);
        CREATE TABLE IF NOT EXISTS texts (file_id INTEGER NOT NULL, source TEXT NOT NULL, text TEXT NOT NULL,
            PRIMARY KEY (file_id, source));
        CREATE VIRTUAL TABLE IF NOT EXISTS texts_fts USING fts5 (text, content = 'texts', content_rowid = 'rowid');
        CREATE TRIGGER IF NOT EXISTS texts_fts_insert AFTER INSERT ON texts BEGIN
            INSERT INTO texts_fts (rowid, text) VALUES (new.rowid, new.text); END;
        CREATE TRIGGER IF NOT EXISTS texts_fts_delete AFTER DELETE ON texts BEGIN
            INSERT INTO texts_fts (texts_fts, rowid, text) VALUES ('delete', old.rowid, old.text); END;
        CREATE TABLE IF NOT EXISTS tags (file_id INTEGER NOT NULL, tag TEXT NOT NULL, confidence REAL NOT NULL,
            source TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS tags_file ON tags (file_id);
        CREATE TABLE IF NOT EXISTS embeddings (file_id INTEGER NOT NULL, model TEXT NOT NULL, dims INTEGER NOT NULL,
            vector BLOB NOT NULL, PRIMARY KEY (file_id, model));
        CREATE TABLE IF NOT EXISTS scenes (file_id INTEGER NOT NULL, t REAL NOT NULL, tags TEXT NOT NULL,
            text TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS scenes_file ON scenes (file_id);
        CREATE TABLE IF NOT EXISTS speech_segments (file_id INTEGER NOT NULL, t0 REAL NOT NULL, t1 REAL NOT NULL,
            text TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS speech_file ON speech_segments (file_id);
        CREATE TABLE IF NOT EXISTS media (file_id INTEGER PRIMARY KEY, make TEXT, model TEXT, lens TEXT, codec TEXT,
            profile TEXT, fps REAL, bit_depth INTEGER, hdr TEXT, log TEXT, shot_at REAL, iso INTEGER,
            focal_mm REAL, audio_channels INTEGER, bit_rate INTEGER);
        CREATE TABLE IF NOT EXISTS faces (id INTEGER PRIMARY KEY, file_id INTEGER NOT NULL, drive_id INTEGER NOT NULL,
            t REAL, x REAL, y REAL, w REAL, h REAL, quality REAL, vector BLOB NOT NULL, model TEXT NOT NULL,
            person_id INTEGER, state INTEGER NOT NULL DEFAULT 0, score REAL);
        CREATE INDEX IF NOT EXISTS faces_file ON faces (file_id);
        CREATE TABLE IF NOT EXISTS people (id INTEGER PRIMARY KEY, name TEXT NOT NULL DEFAULT '',
            hidden INTEGER NOT NULL DEFAULT 0, cover_face_id INTEGER);
        CREATE TABLE IF NOT EXISTS selects (id INTEGER PRIMARY KEY, file_id INTEGER NOT NULL, drive_id INTEGER NOT NULL,
            name TEXT NOT NULL, t_in REAL NOT NULL, t_out REAL NOT NULL, note TEXT NOT NULL DEFAULT '',
            position INTEGER NOT NULL, created REAL NOT NULL, media TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS duplicate_reviews (size INTEGER NOT NULL, hash TEXT NOT NULL, copies INTEGER NOT NULL,
            PRIMARY KEY (size, hash));
        CREATE TABLE IF NOT EXISTS read_failures (file_id INTEGER PRIMARY KEY, drive_id INTEGER NOT NULL,
            message TEXT NOT NULL, at REAL NOT NULL);
        CREATE TABLE IF NOT EXISTS pending_opens (file_id INTEGER PRIMARY KEY, reveal INTEGER NOT NULL, queued REAL NOT NULL);
        """;

    readonly object _gate = new();
    readonly SqliteConnection _connection;
    readonly Db _db;

    public CatalogPaths Paths { get; }

    /// <summary>True for a Debug build: the version text says so and the update feed may be overridden.</summary>
    public static bool IsTestBuild =>
#if DEBUG
        true;
#else
        false;
#endif

    public Catalog(CatalogPaths paths)
    {
        Paths = paths;
        Directory.CreateDirectory(paths.Root);
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = paths.Database }.ToString());
        _connection.Open();
        AddSearchFunctions(_connection);
        _db = new Db(_connection);
        _db.ExecuteScript(Schema);
        // A scan that was running when the program last stopped is not running now.
        _db.Execute("DELETE FROM scanning");
    }

    /// <summary>Runs <paramref name="work"/> on the catalog's connection, one caller at a time.</summary>
    public T Read<T>(Func<Db, T> work, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        var mark = UiWatch.Begin("read", caller);
        try { lock (_gate) return work(_db); }
        finally { UiWatch.End(mark); }
    }

    /// <summary>
    /// Runs <paramref name="work"/> in a transaction that commits when it returns. A write made
    /// inside another joins the outer transaction.
    /// </summary>
    public void Write(Action<Db> work, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        var mark = UiWatch.Begin("write", caller);
        try
        {
            lock (_gate)
            {
                if (_db.Transaction is not null) { work(_db); return; }
                using var tx = _connection.BeginTransaction();
                _db.Transaction = tx;
                try { work(_db); tx.Commit(); }
                finally { _db.Transaction = null; }
            }
        }
        finally { UiWatch.End(mark); }
    }

    public void Dispose()
    {
        lock (_gate) _connection.Dispose();
    }

    // ---- Settings ----------------------------------------------------------------------------

    /// <summary>The stored value, or null when the setting has never been written.</summary>
    public string? Setting(string key) => Read(db => db.Str("SELECT value FROM settings WHERE key = ?", key));

    public void SetSetting(string key, string value) => Write(db => db.Execute(
        "INSERT INTO settings (key, value) VALUES (?, ?) ON CONFLICT (key) DO UPDATE SET value = excluded.value", key, value));

    void RemoveSetting(string key) => Write(db => db.Execute("DELETE FROM settings WHERE key = ?", key));

    /// <summary>Everything beyond names and thumbnails is for Personal and Pro.</summary>
    public bool EnrichmentEnabled => Tier >= LicenseTier.Personal;

    // ---- Licence -----------------------------------------------------------------------------

    const string LicenseKeySetting = "licenseKey", LeaseSetting = "licenseLease", LastSeenSetting = "licenseLastSeen";

    /// <summary>The stored licence's tier while the stored lease is good for this computer; otherwise Free.</summary>
    public LicenseTier Tier => StoredLicense() is { } license && StandingOf(license).Good ? license.Tier : LicenseTier.Free;

    /// <summary>The verified licence for the saved key, whether or not its lease is good; null without one.</summary>
    public License? StoredLicense()
    {
        if (Setting(LicenseKeySetting) is not { } key) return null;
        try { return License.Parse(key); }
        catch (LicenseKeyException) { return null; }
    }

    /// <summary>Throws <see cref="LicenseKeyException"/> for a key that is not valid, and keeps nothing.</summary>
    public void StoreLicense(string key)
    {
        var license = License.Parse(key);
        Write(db =>
        {
            SetSetting(LicenseKeySetting, license.Key);
            // A lease belongs to the key it was granted for.
            RemoveSetting(LeaseSetting);
        });
    }

    public void RemoveLicense() => Write(db =>
    {
        RemoveSetting(LicenseKeySetting);
        RemoveSetting(LeaseSetting);
    });

    /// <summary>What the stored lease says, without asking the server. Needs a stored licence.</summary>
    public LicenseLease.Standing LicenseStanding() =>
        StoredLicense() is { } license ? StandingOf(license) : LicenseLease.Standing.OnHold(LicenseLease.NeedsInternet);

    LicenseLease.Standing StandingOf(License license)
    {
        DateTime? lastSeen = double.TryParse(Setting(LastSeenSetting), System.Globalization.CultureInfo.InvariantCulture, out var s)
            ? Clock.ToDate(s) : null;
        return LicenseLease.StandingOf(Setting(LeaseSetting), license, LicenseLease.DeviceCode(), DateTime.UtcNow, lastSeen);
    }

    /// <summary>
    /// Asks the server. A lease is stored; a refusal drops the stored lease and holds; an
    /// unreachable server leaves the stored lease to decide.
    /// </summary>
    public async Task<LicenseLease.Standing> CheckLicenseAsync(string version)
    {
        if (StoredLicense() is not { } license) return LicenseLease.Standing.OnHold(LicenseLease.NeedsInternet);
        var answer = await LicenseLease.AskAsync(license.Key, LicenseLease.DeviceCode(), version);
        switch (answer.Kind)
        {
            case LicenseLease.AnswerKind.Lease:
                SetSetting(LeaseSetting, answer.Text!);
                return LicenseStanding();
            case LicenseLease.AnswerKind.Refused:
                RemoveSetting(LeaseSetting);
                return LicenseLease.Standing.OnHold(answer.Text ?? LicenseLease.CouldNotVerify);
            default:
                return LicenseStanding();
        }
    }

    /// <summary>Keeps the latest time seen, so a clock set back is noticed.</summary>
    public void NoteLicenseClock() => Write(db => db.Execute(
        "INSERT INTO settings (key, value) VALUES (?, ?) ON CONFLICT (key) DO UPDATE SET value = " +
        "CASE WHEN CAST(value AS REAL) < CAST(excluded.value AS REAL) THEN excluded.value ELSE value END",
        LastSeenSetting, Clock.Now.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>The free version catalogs at most <see cref="License.FreeDriveLimit"/> drives.</summary>
    public bool CanAddDrive() => Tier > LicenseTier.Free
        || Read(db => db.Int("SELECT count(*) FROM drives")) < License.FreeDriveLimit;
}
