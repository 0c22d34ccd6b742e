using System.Globalization;
using Normemex.Core.Ai;

namespace Normemex.Core;

// Find people: the switch, the folder looked at first, the faces and the people they are grouped into.
public sealed partial class Catalog
{
    const string FacesEnabledSetting = "facesEnabled", FacesFirstDriveSetting = "facesFirstDrive",
        FacesFirstFolderSetting = "facesFirstFolder", FaceGroupsSetting = "faceGroups";

    /// <summary>Every face vector, loaded on first use; used only while holding the catalog's lock.</summary>
    readonly FaceIndex _faceIndex = new();

    /// <summary>The Find people switch. It is off until it is turned on.</summary>
    public bool FacesEnabled
    {
        get => Setting(FacesEnabledSetting) == "1";
        set => SetSetting(FacesEnabledSetting, value ? "1" : "0");
    }

    /// <summary>Find people is on, the licence is Pro and the face models are installed.</summary>
    public bool FacesReady(FaceModels models) => FacesEnabled && Tier >= LicenseTier.Pro && models.Installed;

    /// <summary>The folder asked to be looked in first ("" is the whole drive), or null.</summary>
    public (long DriveId, string Folder)? FacesFirst =>
        long.TryParse(Setting(FacesFirstDriveSetting), out var driveId) && Setting(FacesFirstFolderSetting) is { } folder
            ? (driveId, folder) : null;

    /// <summary>
    /// A condition over <c>f</c> for the files in the folder asked for first. It reads the request
    /// from the settings in a subquery rather than carrying its values, so it holds no text of
    /// <paramref name="first"/> and no placeholder.
    /// </summary>
    public string FacesFirstSql((long DriveId, string Folder) first) => $"""
        f.drive_id = (SELECT CAST(value AS INTEGER) FROM settings WHERE key = '{FacesFirstDriveSetting}')
        AND EXISTS (SELECT 1 FROM settings s WHERE s.key = '{FacesFirstFolderSetting}'
            AND (s.value = '' OR substr(f.path, 1, length(s.value) + 1) = s.value || '/'))
        """;

    /// <summary>The pictures and clips in the folder asked for first: how many have been looked at, and how many there are.</summary>
    public (int Done, int All) FacesFirstProgress()
    {
        if (FacesFirst is not { } first) return (0, 0);
        return Read(db =>
        {
            var r = db.QueryOne($"""
                SELECT count(*) FILTER (WHERE f.pass_faces <> 0) AS done, count(*) AS all_files FROM files f
                WHERE f.is_dir = 0 AND f.kind IN ('image', 'video') AND {FacesFirstSql(first)}
                """)!;
            return (r.Int("done"), r.Int("all_files"));
        });
    }

    /// <summary>Asks for <paramref name="folder"/> (relative, '/'-separated, "" for the root) to be looked in first.</summary>
    public void SetFacesFirst(long driveId, string folder) => Write(db =>
    {
        SetSetting(FacesFirstDriveSetting, driveId.ToString(CultureInfo.InvariantCulture));
        SetSetting(FacesFirstFolderSetting, folder);
    });

    public void ClearFacesFirst() => Write(db =>
    {
        RemoveSetting(FacesFirstDriveSetting);
        RemoveSetting(FacesFirstFolderSetting);
    });

    /// <summary>Find people for one drive: its files wait for the faces pass only while it is on.</summary>
    public void SetFacesEnabled(bool on, long driveId) =>
        Write(db => db.Execute("UPDATE drives SET faces_enabled = ? WHERE id = ?", on, driveId));

    /// <summary>
    /// Replaces the file's faces with <paramref name="found"/>, writes their crops, puts each face
    /// with the person it matches (or a new one) and marks the file looked at. An empty list means
    /// no one is there.
    /// </summary>
    public void StoreFaces(long driveId, long fileId, IReadOnlyList<FoundFace> found)
    {
        var crops = new List<(string Path, byte[] Crop)>();
        List<Row> gone = [];
        Write(db =>
        {
            gone = db.Query("SELECT id, drive_id, file_id FROM faces WHERE file_id = ?", fileId);
            if (gone.Count > 0)
            {
                // The index cannot drop one face, so it is read again without the old ones.
                db.Execute("DELETE FROM faces WHERE file_id = ?", fileId);
                DeleteEmptyGroups(db);
                _faceIndex.Reset();
            }
            _faceIndex.LoadIfNeeded(db);
            // The measure the groups are made with, so a later version can tell they need regrouping.
            db.Execute("INSERT OR IGNORE INTO settings (key, value) VALUES (?, ?)", FaceGroupsSetting, GroupMeasure);
            var personOf = PersonOf(db);
            foreach (var face in found)
            {
                long person = PersonFor(db, face.Vector, personOf);
                db.Execute("""
                    INSERT INTO faces (file_id, drive_id, t, x, y, w, h, quality, vector, model, person_id)
                    VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
                    """, fileId, driveId, face.T, face.X, face.Y, face.W, face.H, face.Quality,
                    FaceIndex.Encode(face.Vector), FaceModels.Name, person);
                long id = db.LastInsertedRowId;
                _faceIndex.Append(id, face.Vector);
                personOf[id] = person;
                crops.Add((Paths.FacePath(driveId, fileId, id), face.Crop));
            }
            db.Execute("UPDATE files SET pass_faces = 1 WHERE id = ?", fileId);
        });
        DeleteCrops(gone);
        foreach (var (path, crop) in crops)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            FaceEngine.CropWriter(path, crop, 112, 112);
        }
    }

    /// <summary>Every person and unnamed group: named ones first by name, then the largest groups.</summary>
    public IReadOnlyList<Person> People() => Read(db => db.Query("""
        SELECT p.id, p.name, p.hidden, count(f.id) AS faces, count(DISTINCT f.file_id) AS files,
            count(f.id) FILTER (WHERE f.state = 0) AS review,
            coalesce(p.cover_face_id, (SELECT id FROM faces WHERE person_id = p.id ORDER BY quality DESC LIMIT 1)) AS cover
        FROM people p LEFT JOIN faces f ON f.person_id = p.id
        GROUP BY p.id ORDER BY p.name = '', p.name COLLATE NOCASE, faces DESC, p.id
        """).Select(r => new Person(r.Long("id"), r.Str("name"), r.Bool("hidden"), r.Int("faces"), r.Int("files"),
            r.Int("review"), r.LongOrNull("cover"))).ToList());

    /// <summary>Where the faces pass keeps the crop of <paramref name="faceId"/>; null when there is no such face.</summary>
    public string? FaceCropPath(long faceId) => Read(db => db.QueryOne("SELECT drive_id, file_id FROM faces WHERE id = ?", faceId)
        is { } r ? Paths.FacePath(r.Long("drive_id"), r.Long("file_id"), faceId) : null);

    /// <summary>Names a person or group; "" leaves it unnamed.</summary>
    public void NamePerson(long personId, string name) =>
        Write(db => db.Execute("UPDATE people SET name = ? WHERE id = ?", name, personId));

    /// <summary>
    /// Sorts the person's faces that are not confirmed (state 1) against the ones that are, as
    /// <see cref="FaceMatch.Verdict"/> rules: sure (2) or maybe (0) with its score, or out of the
    /// person. Confirmed faces of other people are the ones that are not them. A person with no
    /// confirmed face has nothing to be sorted against and is left as it is.
    /// </summary>
    public void SortPerson(long personId) => Write(db =>
    {
        _faceIndex.LoadIfNeeded(db);
        var faces = db.Query("SELECT id, person_id, state FROM faces WHERE person_id IS NOT NULL AND model = ?", FaceModels.Name);
        var confirmed = faces.Where(r => r.Int("state") == 1).ToList();
        var mine = confirmed.Where(r => r.Long("person_id") == personId).Select(r => r.Long("id")).ToHashSet();
        if (mine.Count == 0) return;
        var others = confirmed.Select(r => r.Long("id")).Where(id => !mine.Contains(id)).ToHashSet();
        foreach (var face in faces.Where(r => r.Long("person_id") == personId && r.Int("state") != 1))
        {
            if (_faceIndex.Vector(face.Long("id")) is not { } vector) continue;
            var scores = _faceIndex.Similarities(vector);
            var closest = new List<float>();
            float closestNo = -1;
            for (int i = 0; i < scores.Length; i++)
            {
                if (mine.Contains(_faceIndex.Ids[i])) closest.Add(scores[i]);
                else if (others.Contains(_faceIndex.Ids[i])) closestNo = Math.Max(closestNo, scores[i]);
            }
            closest.Sort((a, b) => b.CompareTo(a));
            if (FaceMatch.Verdict(closest.ToArray(), mine.Count, closestNo) is { } verdict)
                db.Execute("UPDATE faces SET state = ?, score = ? WHERE id = ?", verdict.Kind, verdict.Score, face.Long("id"));
            else
                db.Execute("UPDATE faces SET person_id = NULL, state = 0, score = NULL WHERE id = ?", face.Long("id"));
        }
    });

    /// <summary>The groups were made with other thresholds than <see cref="FaceMatch"/> holds now.</summary>
    public bool FacesNeedRegrouping => Setting(FaceGroupsSetting) is { } measure && measure != GroupMeasure;

    /// <summary>Faces were found with other models than this version's, so their files are to be looked at again.</summary>
    public bool FacesNeedRelook =>
        Read(db => db.Int("SELECT count(*) FROM faces WHERE model <> ?", FaceModels.Name)) > 0;

    /// <summary>
    /// Sends the files whose faces came from other models back to the faces pass, and groups the
    /// faces again with the current thresholds. Named people and confirmed faces keep their faces.
    /// </summary>
    public void UpgradeFaceGroupsIfNeeded()
    {
        List<Row> gone = [];
        Write(db =>
        {
            gone = db.Query("SELECT id, drive_id, file_id FROM faces WHERE model <> ?", FaceModels.Name);
            db.Execute("UPDATE files SET pass_faces = ? WHERE id IN (SELECT file_id FROM faces WHERE model <> ?)",
                PassState.Unstarted, FaceModels.Name);
            db.Execute("DELETE FROM faces WHERE model <> ?", FaceModels.Name);
            if (FacesNeedRegrouping)
            {
                db.Execute("""
                    UPDATE faces SET person_id = NULL, state = 0, score = NULL
                    WHERE state <> 1 AND person_id NOT IN (SELECT id FROM people WHERE name <> '')
                    """);
                _faceIndex.LoadIfNeeded(db);
                var personOf = PersonOf(db);
                foreach (long id in db.Longs("SELECT id FROM faces WHERE person_id IS NULL ORDER BY id"))
                {
                    if (_faceIndex.Vector(id) is not { } vector) continue;
                    long person = PersonFor(db, vector, personOf);
                    db.Execute("UPDATE faces SET person_id = ? WHERE id = ?", person, id);
                    personOf[id] = person;
                }
                SetSetting(FaceGroupsSetting, GroupMeasure);
            }
            DeleteEmptyGroups(db);
        });
        DeleteCrops(gone);
    }

    /// <summary>Everything Find people stored: faces, people, crops and the folder asked for first. Every picture and clip waits again.</summary>
    public void DeleteAllFaceData()
    {
        List<Row> gone = [];
        Write(db =>
        {
            gone = db.Query("SELECT id, drive_id, file_id FROM faces");
            db.Execute("DELETE FROM faces");
            db.Execute("DELETE FROM people");
            db.Execute("UPDATE files SET pass_faces = ? WHERE is_dir = 0 AND kind IN ('image', 'video')", PassState.Unstarted);
            ClearFacesFirst();
            RemoveSetting(FaceGroupsSetting);
            _faceIndex.Reset();
        });
        DeleteCrops(gone);
    }

    /// <summary>The thresholds groups are made with, as they are recorded.</summary>
    static string GroupMeasure => string.Create(CultureInfo.InvariantCulture, $"{FaceMatch.Group}/{FaceMatch.GroupWhole}");

    static Dictionary<long, long> PersonOf(Db db) =>
        db.Query("SELECT id, person_id FROM faces WHERE person_id IS NOT NULL").ToDictionary(r => r.Long("id"), r => r.Long("person_id"));

    /// <summary>
    /// The person whose closest face reaches <see cref="FaceMatch.Group"/> and whose faces on
    /// average reach <see cref="FaceMatch.GroupWhole"/>, the closest such one; otherwise a new person.
    /// </summary>
    long PersonFor(Db db, float[] vector, Dictionary<long, long> personOf)
    {
        var scores = _faceIndex.Similarities(vector);
        var people = new Dictionary<long, (float Best, float Sum, int Count)>();
        for (int i = 0; i < scores.Length; i++)
        {
            if (!personOf.TryGetValue(_faceIndex.Ids[i], out var person)) continue;
            var (best, sum, count) = people.GetValueOrDefault(person, (-1, 0, 0));
            people[person] = (Math.Max(best, scores[i]), sum + scores[i], count + 1);
        }
        var match = people.Where(p => p.Value.Best >= FaceMatch.Group && p.Value.Sum / p.Value.Count >= FaceMatch.GroupWhole)
            .OrderByDescending(p => p.Value.Best).Select(p => (long?)p.Key).FirstOrDefault();
        if (match is { } found) return found;
        db.Execute("INSERT INTO people DEFAULT VALUES");
        return db.LastInsertedRowId;
    }

    /// <summary>Unnamed groups left with no face; a named person stays.</summary>
    static void DeleteEmptyGroups(Db db) => db.Execute(
        "DELETE FROM people WHERE name = '' AND id NOT IN (SELECT person_id FROM faces WHERE person_id IS NOT NULL)");

    void DeleteCrops(List<Row> faces)
    {
        foreach (var r in faces)
        {
            try { File.Delete(Paths.FacePath(r.Long("drive_id"), r.Long("file_id"), r.Long("id"))); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
