/*
 * Tests the installer's update path against live stubs/update-server processes. The Served fixture
 * starts one 1.0.0 server and installs from it once, which gives every test a known package folder
 * and a verified player folder. Tests that rewrite latest.json on that shared server put it back
 * in a finally block, because every test in the class reads the same server folder. The other
 * tests call Release.Read, ReleasePackage.Extract, Verify and Copy directly with hand-made bad
 * input and expect an InvalidDataException for each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;
using static Helpers;

/// <summary>One stubs/update-server serving 1.0.0, and an installation made from it.</summary>
public sealed class Served : IDisposable {
    /// <summary>
    /// Started when the fixture is built. Its Folder holds latest.json and packages/SHA256.zip,
    /// which the tests read and sometimes rewrite.
    /// </summary>
    internal readonly UpdateServer Server = new UpdateServer("1.0.0");
    internal readonly string Player;

    public Served() {
        GameInstaller installer = new GameInstaller(Server.Address, Temp());
        // Player is the folder that holds the installed game executable. The verify test copies it
        // as a known-good installation. Progress reports are ignored here.
        Player = Path.GetDirectoryName(installer.GamePath(installer.Update(delegate { })));
    }

    public void Dispose() {
        // Kills the server process once every test in the class has finished.
        Server.Dispose();
    }
}

public class UpdateTests : IClassFixture<Served> {
    private readonly Served served;

    public UpdateTests(Served served) {
        this.served = served;
    }

    private string Latest {
        get { return Path.Combine(served.Server.Folder, "latest.json"); }
    }

    /// <summary>
    /// Builds a latest.json body with schema 1. The tests change one field at a time to probe what
    /// Release.Read accepts.
    /// </summary>
    private static string Json(string version, string sha256, long bytes) {
        return new JavaScriptSerializer().Serialize(new Release { schema = 1, version = version, sha256 = sha256, bytes = bytes });
    }

    [Fact]
    public void UpdateInstallsOnceThenInstallsANewerReleaseIntoANewFolder() {
        // A fresh root, so the first Update has nothing installed and must download.
        string root = Temp();
        List<string> phases = new List<string>();
        GameInstaller installer = new GameInstaller(served.Server.Address, root);
        GameInstaller.Installation first = installer.Update(update => phases.Add(update.Phase + " " + update.Percent));
        Assert.Equal("1.0.0", first.Version);
        // Only the first and last progress reports are pinned: the download starts at 0 percent,
        // and the install phase is reported with -1.
        Assert.Equal(new[] { "Downloading 0", "Installing -1" }, new[] { phases.First(), phases.Last() });
        Assert.True(File.Exists(installer.GamePath(first)));
        Assert.Contains(first.Id, File.ReadAllText(Path.Combine(root, "current.json")));
        phases.Clear();
        // A second Update against the same release must return the existing installation without
        // reporting any progress.
        Assert.Equal(first.Id, installer.Update(update => phases.Add(update.Phase.ToString())).Id);
        Assert.Empty(phases);

        // A second server, on its own port, serves 1.1.0, while the shared 1.0.0 server stays
        // unchanged for the other tests.
        using (UpdateServer newer = new UpdateServer("1.1.0")) {
            installer = new GameInstaller(newer.Address, root);
            GameInstaller.Installation second = installer.Update(delegate { });
            Assert.Equal("1.1.0", second.Version);
            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal(second.Id, installer.ReadInstalled().Id);
            Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(Path.GetDirectoryName(installer.GamePath(second)), "BitCity.pck")));
            // The first installation's executable must still exist, so a newer release goes into a
            // new folder and does not overwrite the old one.
            Assert.True(File.Exists(installer.GamePath(first)));
        }
    }

    [Fact]
    public void FailedUpdateKeepsTheInstalledVersion() {
        // good keeps the server's original latest.json so that the finally block can restore it.
        string root = Temp(), good = File.ReadAllText(Latest);
        GameInstaller installer = new GameInstaller(served.Server.Address, root);
        installer.Update(delegate { });
        Release release = Release.Read(good);
        string package = Path.Combine(served.Server.Folder, "packages", release.sha256 + ".zip");
        string other = new string('a', 64);
        // Copies the real package under a 64-character name that is not its hash, so the download
        // succeeds but the hash check cannot pass.
        File.Copy(package, Path.Combine(served.Server.Folder, "packages", other + ".zip"), true);
        // Each call publishes a broken release. It expects an update error explained as an invalid
        // download, with 1.0.0 still installed.
        Action<string> fails = latest => {
            File.WriteAllText(Latest, latest);
            Exception error = Assert.ThrowsAny<Exception>(() => installer.Update(delegate { }));
            Assert.True(GameInstaller.IsUpdateError(error));
            Assert.Equal(LauncherText.InvalidDownload, LauncherLanguage.Explain(error));
            Assert.Equal("1.0.0", installer.ReadInstalled().Version);
        };
        try {
            // First the right hash with one byte too many, then the right size under the wrong
            // hash.
            fails(Json("1.0.1", release.sha256, release.bytes + 1));
            fails(Json("1.0.1", other, release.bytes));
        } finally {
            File.WriteAllText(Latest, good);
        }

        // NoServer gives a port with no listener, so the failure happens at the network level and
        // must be explained as a network problem.
        GameInstaller offline = new GameInstaller(NoServer(), root);
        Exception gone = Assert.ThrowsAny<Exception>(() => offline.Update(delegate { }));
        Assert.True(GameInstaller.IsUpdateError(gone));
        Assert.Equal(LauncherText.NetworkProblem, LauncherLanguage.Explain(gone));
        Assert.Equal("1.0.0", offline.ReadInstalled().Version);
    }

    [Fact]
    public void ReleaseReadRejectsAnyInvalidField() {
        string hash = new string('A', 64);
        // A leading v and an upper-case hash are accepted, and the hash comes back in lower case.
        Assert.Equal(new string('a', 64), Release.Read(Json("v1.2.3", hash, 1)).sha256);
        // Each body breaks one rule: a two-part version, a 63-digit hash, zero bytes, a size above
        // MaxBytes, and schema 2.
        foreach (string json in new[] {
            Json("1.2", hash, 1), Json("1.2.3", hash.Substring(1), 1), Json("1.2.3", hash, 0),
            Json("1.2.3", hash, ReleasePackage.MaxBytes + 1), Json("1.2.3", hash, 1).Replace("\"schema\":1", "\"schema\":2")
        }) {
            Assert.Throws<InvalidDataException>(() => Release.Read(json));
        }
        // Truncated JSON may throw a different exception type, but it must still count as an
        // update error.
        Assert.True(GameInstaller.IsUpdateError(Assert.ThrowsAny<Exception>(() => Release.Read("{\"schema\":"))));
    }

    [Fact]
    public void ExtractTakesOnlyAllowedBareNamesOnce() {
        string package = Directory.GetFiles(Path.Combine(served.Server.Folder, "packages")).First();
        // Each name is added to an otherwise valid package: an unlisted file, a path that climbs
        // out, a path into a subfolder, and a second BitCity.pck entry.
        foreach (string name in new[] { "readme.txt", "../BitCity.pck", "data/BitCity.pck", "BitCity.pck" }) {
            string archive = Path.Combine(Temp(), "player.zip");
            File.Copy(package, archive);
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Update))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write("1.0.0");
            string destination = Temp();
            Assert.Throws<InvalidDataException>(() => ReleasePackage.Extract(archive, destination));
            // Checks that the climbing entry wrote nothing next to the destination folder.
            Assert.False(File.Exists(Path.Combine(destination, "..", "BitCity.pck")));
        }
    }

    [Fact]
    public void VerifyRejectsAnyFileThatDiffersFromTheManifest() {
        // Each case copies the installed player folder and confirms the untouched copy verifies.
        // It then applies one change and expects Verify to fail.
        Action<Action<string>> fails = change => {
            string copy = Temp();
            foreach (string file in Directory.GetFiles(served.Player)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            ReleasePackage.Verify(copy);
            change(copy);
            Assert.Throws<InvalidDataException>(() => ReleasePackage.Verify(copy));
        };
        // The cases are an extra file, changed content of the same length, one extra byte, a
        // missing file, and a manifest value changed from Player to Editor.
        fails(copy => File.WriteAllText(Path.Combine(copy, "BitCitySaveVerifier.exe"), "stray"));
        fails(copy => File.WriteAllText(Path.Combine(copy, "BitCity.pck"), "9.9.9"));
        fails(copy => File.AppendAllText(Path.Combine(copy, "BitCity.pck"), "0"));
        fails(copy => File.Delete(Path.Combine(copy, "engine-licenses.txt")));
        fails(copy => Rewrite(copy, text => text.Replace("\"Player\"", "\"Editor\"")));
        // A manifest that leaves out a required file is refused even when the file is gone too.
        fails(copy => {
            File.Delete(Path.Combine(copy, "THIRD_PARTY_NOTICES.md"));
            Rewrite(copy, text => {
                JavaScriptSerializer json = new JavaScriptSerializer();
                // Round-trips the manifest through ReleasePackage.PlayerManifest so that only the
                // files array changes.
                ReleasePackage.PlayerManifest manifest = json.Deserialize<ReleasePackage.PlayerManifest>(text);
                manifest.files = manifest.files.Where(file => file.file != "THIRD_PARTY_NOTICES.md").ToArray();
                return json.Serialize(manifest);
            });
        });
    }

    private static void Rewrite(string folder, Func<string, string> change) {
        string manifest = Path.Combine(folder, ReleasePackage.Manifest);
        // Replaces the manifest's text with the result of change, in place.
        File.WriteAllText(manifest, change(File.ReadAllText(manifest)));
    }

    [Fact]
    public void CopyTakesExactlyTheExpectedLength() {
        byte[] data = new byte[10];
        MemoryStream output = new MemoryStream();
        long reported = 0;
        // Ten zero bytes with a matching expected length: the progress callback must end at 10.
        ReleasePackage.Copy(new MemoryStream(data), output, 10, received => reported = received);
        Assert.Equal(10, reported);
        output = new MemoryStream();
        // Expects 9 but 10 bytes arrive. The call must fail, and the next assertion requires that
        // nothing reached the output.
        Assert.Throws<InvalidDataException>(() => ReleasePackage.Copy(new MemoryStream(data), output, 9, null));
        Assert.Equal(0, output.Length);
        // Expects 11 but only 10 bytes arrive: a short stream fails too.
        Assert.Throws<InvalidDataException>(() => ReleasePackage.Copy(new MemoryStream(data), new MemoryStream(), 11, null));
        // Zero bytes expected from an empty stream succeeds, even with a null callback.
        ReleasePackage.Copy(new MemoryStream(), new MemoryStream(), 0, null);
    }
}
