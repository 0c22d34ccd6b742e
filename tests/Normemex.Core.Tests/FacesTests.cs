/*
 * Covers the face store: faces are grouped into people who can be named and searched for, a
 * person's candidate faces are sorted against its confirmed ones, a chosen folder is looked in
 * first, and face data can be switched off per drive or deleted. It also covers what happens when
 * a file is looked at again and when older models or a new grouping threshold call for regrouping.
 * Faces are made up here as unit vectors, so each similarity below is a plain dot product of the
 * given values.
 */
using Normemex.Core.Ai;

namespace Normemex.Core.Tests;

public sealed class FacesTests : IDisposable
{
    /// <summary>FacesPass's own queue condition: files with no faces looked for yet, on folders that look for faces.</summary>
    const string Waiting = "f.pass_faces = 0 AND f.is_dir = 0 AND d.faces_enabled = 1 AND f.kind IN ('image', 'video')";

    /// <summary>
    /// Each test gets its own temporary catalog, and Dispose releases it.
    /// </summary>
    readonly TempCatalog _temp = new();
    Catalog Catalog => _temp.Catalog;

    public void Dispose() => _temp.Dispose();

    Drive Add(string name, params string[] files) => SearchTests.Add(_temp, name, files.Select(f => (f, "x")).ToArray());

    /// <summary>
    /// The id lookup throws if the path is not in the catalog, because of `.Value` on a missing
    /// row.
    /// </summary>
    long Id(Drive drive, string path) =>
        Catalog.Read(db => db.Long("SELECT id FROM files WHERE drive_id = ? AND path = ?", drive.Id, path))!.Value;

    int PassFaces(long fileId) => Catalog.Read(db => db.Int("SELECT pass_faces FROM files WHERE id = ?", fileId));

    /// <summary>A unit vector of 512 with the given values on the first axes, as the recognizer hands it over.</summary>
    static float[] Vector(params float[] first)
    {
        // The vector is zero beyond the given values, so (1, 0) and (0, 1) are orthogonal.
        var v = new float[512];
        first.CopyTo(v, 0);
        float norm = MathF.Sqrt(v.Sum(x => x * x));
        // Dividing by the Euclidean norm scales the vector to length 1; for example (0.6, 0.8)
        // keeps its values, because its norm is 1.
        return v.Select(x => x / norm).ToArray();
    }

    /// <summary>
    /// The crop holds 112 × 112 pixels × 3 bytes; its content is zeros, and only its presence
    /// matters.
    /// </summary>
    static FoundFace Face(float[] vector) => new()
    {
        X = 0.1, Y = 0.2, W = 0.3, H = 0.3, Quality = 0.8f, Vector = vector, Crop = new byte[112 * 112 * 3],
    };

    /// <summary>
    /// Matches face crop files anywhere under the thumbnail folder, and returns none when that
    /// folder does not exist yet.
    /// </summary>
    string[] Crops() => Directory.Exists(Catalog.Paths.Thumbs)
        ? Directory.GetFiles(Catalog.Paths.Thumbs, "*_f*.jpg", SearchOption.AllDirectories) : [];

    [Fact]
    public void FacesGroupIntoPeopleThatCanBeNamed()
    {
        var drive = Add("photos", "a.jpg", "b.jpg", "c.jpg");
        Catalog.StoreFaces(drive.Id, Id(drive, "a.jpg"), [Face(Vector(1, 0))]);
        // The second face scores 0.9 / √0.9 ≈ 0.949 against the first, so they form one person;
        // the third scores 0 and ≈ 0.316 against them and stands alone.
        Catalog.StoreFaces(drive.Id, Id(drive, "b.jpg"), [Face(Vector(0.9f, 0.3f))]);
        Catalog.StoreFaces(drive.Id, Id(drive, "c.jpg"), [Face(Vector(0, 1))]);

        var people = Catalog.People();
        Assert.Equal([(2, 2), (1, 1)], people.Select(p => (p.Faces, p.Files)));
        Assert.Equal(3, Crops().Length);
        // The People window shows each person's cover face from its crop.
        Assert.Contains(Catalog.FaceCropPath(people[0].CoverFaceId!.Value), Crops());
        // Storing faces for a file sets its faces pass to 1.
        Assert.Equal(1, PassFaces(Id(drive, "c.jpg")));

        Catalog.NamePerson(people[0].Id, "Ada Lovelace");
        Assert.Equal("Ada Lovelace", Catalog.People()[0].Name);
        var searcher = new Searcher(Catalog);
        // A search for the person's name, in any case, finds the files of that person's faces.
        Assert.Equal(["a.jpg", "b.jpg"], searcher.Find("ada lovelace", null, true).Select(r => r.File.Name).Order());
        Assert.Equal(["a.jpg", "b.jpg"], searcher.Find("", new SearchFilters { PersonIds = [people[0].Id] }, true)
            .Select(r => r.File.Name).Order());
    }

    [Fact]
    public void SortPersonSortsCandidatesByTheConfirmedFacesAndTwiceChangesNothing()
    {
        var drive = Add("photos", "a.jpg", "b.jpg");
        var u = Vector(1, 0, 0, 0);
        // Five confirmed faces of one person, and candidates at 0.9 (sure), 0.4 (maybe) and 0.1 (not them);
        // one more at 0.4 is closer to someone else's confirmed face, so it is not them either.
        Catalog.StoreFaces(drive.Id, Id(drive, "a.jpg"),
            [Face(u), Face(u), Face(u), Face(u), Face(u), Face(Vector(0.9f, 0.43589f)), Face(Vector(0.4f, 0, 0.9165f)),
             Face(Vector(0.1f, 0, 0, 0.99499f)), Face(Vector(0.4f, 0.9165f))]);
        Catalog.StoreFaces(drive.Id, Id(drive, "b.jpg"), [Face(Vector(0, 1))]);
        // The ids come in the order the faces were stored: ids[0..4] are the five copies of u,
        // ids[5..8] are the four candidates on a.jpg, and ids[9] is b.jpg's face.
        var ids = Catalog.Read(db => db.Longs("SELECT id FROM faces ORDER BY id"));
        long me = Catalog.People()[0].Id, other = Catalog.People()[1].Id;
        // What the People window does when faces are confirmed and moved into a person.
        Catalog.Write(db =>
        {
            // Every face starts in `me` with state 0; the next two statements then mark the five u
            // faces as confirmed and move b.jpg's face to `other` as confirmed.
            db.Execute("UPDATE faces SET person_id = ?, state = 0", me);
            db.Execute("UPDATE faces SET state = 1 WHERE id <= ?", ids[4]);
            db.Execute("UPDATE faces SET person_id = ?, state = 1 WHERE id = ?", other, ids[9]);
        });

        Catalog.SortPerson(me);
        var sorted = Catalog.Read(db => db.Query("SELECT person_id, state, round(score, 1) AS score FROM faces ORDER BY id")
            .Select(r => (r.LongOrNull("person_id"), r.Int("state"), r.DblOrNull("score"))).ToList());
        // Against u, 0.9 becomes state 2 with its score, 0.4 stays in `me` to be reviewed, and 0.1
        // is let go; the last face also scores 0.4 against u, but it scores 0.9165 against
        // `other`'s confirmed face, so it is let go too.
        Assert.Equal([(me, 2, 0.9), (me, 0, 0.4), (null, 0, null), (null, 0, null)], sorted[5..9]);
        Assert.Equal(1, Catalog.People().Single(p => p.Id == me).ToReview);

        // A second sort must give exactly the same rows as the first.
        Catalog.SortPerson(me);
        Assert.Equal(sorted, Catalog.Read(db => db.Query("SELECT person_id, state, round(score, 1) AS score FROM faces ORDER BY id")
            .Select(r => (r.LongOrNull("person_id"), r.Int("state"), r.DblOrNull("score"))).ToList()));
    }

    [Fact]
    public void TheFolderAskedForFirstIsLookedInFirstPicturesBeforeClips()
    {
        var drive = Add("drive", "Trips/b.mp4", "Trips/a.jpg", "Trips2/c.jpg", "d.jpg");
        // Only Trips counts as the folder here, so Trips2/c.jpg, which shares the prefix, is not
        // picked first.
        Catalog.SetFacesFirst(drive.Id, "Trips");
        var first = Catalog.FacesFirst!.Value;
        string sql = Waiting + " AND " + Catalog.FacesFirstSql(first);
        // As FacesPass.NextJobs joins them: pictures in the folder, then any kind there, then done.
        Assert.Equal(["Trips/a.jpg"], Catalog.Jobs(sql + " AND f.kind = 'image'", fresh: true, 8).Select(j => j.File.Path));
        Catalog.StoreFaces(drive.Id, Id(drive, "Trips/a.jpg"), []);
        Assert.Empty(Catalog.Jobs(sql + " AND f.kind = 'image'", fresh: true, 8));
        Assert.Equal(["Trips/b.mp4"], Catalog.Jobs(sql, fresh: true, 8).Select(j => j.File.Path));
        // Progress reads as done and total for the chosen folder: one of its two files is
        // finished.
        Assert.Equal((1, 2), Catalog.FacesFirstProgress());
        Catalog.StoreFaces(drive.Id, Id(drive, "Trips/b.mp4"), []);
        Assert.Empty(Catalog.Jobs(sql, fresh: true, 8));
        Assert.Equal((2, 2), Catalog.FacesFirstProgress());

        Catalog.ClearFacesFirst();
        Assert.Null(Catalog.FacesFirst);
        // After clearing, the two files that are left outside the folder come back through the
        // plain queue.
        Assert.Equal(["Trips2/c.jpg", "d.jpg"], Catalog.Jobs(Waiting, fresh: true, 8).Select(j => j.File.Path).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void ADriveLeftOutGetsNoJobsAndDeletingFaceDataLeavesNothing()
    {
        var photos = Add("photos", "a.jpg", "b.txt");
        var other = Add("other", "c.jpg");
        // Switching faces off for one drive leaves its picture out of the queue, and b.txt is left
        // out by kind.
        Catalog.SetFacesEnabled(false, other.Id);
        Assert.Equal(["a.jpg"], Catalog.Jobs(Waiting).Select(j => j.File.Path));

        Catalog.StoreFaces(photos.Id, Id(photos, "a.jpg"), [Face(Vector(1)), Face(Vector(0, 1))]);
        Catalog.SetFacesFirst(photos.Id, "");
        // Setting a first folder beforehand shows that deleting all face data also clears it.
        Catalog.DeleteAllFaceData();
        Assert.Empty(Catalog.People());
        Assert.Empty(Crops());
        Assert.Null(Catalog.FacesFirst);
        Assert.Equal(0, Catalog.Read(db => db.Int("SELECT count(*) FROM faces")));
        Assert.Equal(PassState.Unstarted, PassFaces(Id(photos, "a.jpg")));
        // b.txt was never a face job, and afterwards it reads PassState.Failed rather than
        // Unstarted.
        Assert.Equal(PassState.Failed, PassFaces(Id(photos, "b.txt")));
    }

    [Fact]
    public void LookingAtAFileAgainReplacesItsFacesAndDropsTheGroupLeftEmpty()
    {
        var drive = Add("photos", "a.jpg", "b.jpg");
        Catalog.StoreFaces(drive.Id, Id(drive, "a.jpg"), [Face(Vector(1))]);
        // The second call replaces a.jpg's first face, so that face is gone before b.jpg is
        // stored.
        Catalog.StoreFaces(drive.Id, Id(drive, "a.jpg"), [Face(Vector(0, 1))]);
        // The new face is grouped against what is stored now, not the face it replaced.
        Catalog.StoreFaces(drive.Id, Id(drive, "b.jpg"), [Face(Vector(1))]);
        Assert.Equal([(1, 1), (1, 1)], Catalog.People().Select(p => (p.Faces, p.Files)));
        // The crop of the replaced face is gone too, which leaves one crop per stored face.
        Assert.Equal(2, Crops().Length);
    }

    [Fact]
    public void FacesOfOlderModelsAreLookedAtAgainAndOtherThresholdsRegroup()
    {
        var drive = Add("photos", "a.jpg", "b.jpg", "c.jpg");
        Catalog.StoreFaces(drive.Id, Id(drive, "a.jpg"), [Face(Vector(1, 0))]);
        Catalog.StoreFaces(drive.Id, Id(drive, "b.jpg"), [Face(Vector(0.6f, 0.8f))]);
        // a·b = 0.6, b·c = 0.8 and a·c = 0, so c joins no one and a and b form one person.
        Catalog.StoreFaces(drive.Id, Id(drive, "c.jpg"), [Face(Vector(0, 1))]);
        // c is 0.8 from b but 0 from a: closest enough, yet not close to the group as a whole.
        Assert.Equal(2, Catalog.People().Count);
        Catalog.Write(db => db.Execute("UPDATE faces SET model = 'older' WHERE file_id = ?", Id(drive, "c.jpg")));
        Assert.False(Catalog.FacesNeedRegrouping);
        Assert.True(Catalog.FacesNeedRelook);

        // FaceMatch.Group is static and shared by every test, so it is saved here and restored in
        // finally.
        float group = FaceMatch.Group;
        FaceMatch.Group = 0.7f;
        try
        {
            Assert.True(Catalog.FacesNeedRegrouping);
            Catalog.UpgradeFaceGroupsIfNeeded();
            Assert.False(Catalog.FacesNeedRegrouping || Catalog.FacesNeedRelook);
        }
        finally { FaceMatch.Group = group; }
        // The face from the older model was thrown away, and its file is queued to be looked at
        // again.
        Assert.Equal(PassState.Unstarted, PassFaces(Id(drive, "c.jpg")));
        // At 0.6 the two faces no longer reach the group threshold.
        Assert.Equal([(1, 1), (1, 1)], Catalog.People().Select(p => (p.Faces, p.Files)));
    }
}
