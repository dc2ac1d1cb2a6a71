/*
 * Tests the updater's version ordering, its choice and download of releases from a local HTTP
 * server, and its installation of zip packages over files in the app root. Serve starts a Python
 * script on a free loopback port and points RB3DX_UPDATES_URL at it while an action runs.
 * Afterwards it kills the server and sets the variable to loopback port 9. Package writes zips
 * whose manifest hash matches the payload unless a hash is passed. The tests share files under
 * GameFiles.AppRoot, such as update-probe.txt and the in-progress marker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RockBand3DeluxeLauncher;
using Xunit;

namespace RockBand3DeluxeLauncher.Tests {
public class UpdatesTests {
    static readonly string Probe = Path.Combine(GameFiles.AppRoot, "update-probe.txt");

    [Fact]
    public void VersionsCompareByNumberWithPreReleasesFirst() {
        // A leading v is ignored, so v0.2.0 and 0.1.0-preview compare by their numbers alone.
        Assert.True(Updates.CompareVersions("v0.2.0", "0.1.0-preview") > 0);
        // Parts compare as numbers: 10 beats 9, although "10" sorts before "9" as text.
        Assert.True(Updates.CompareVersions("v0.10.0", "v0.9.1") > 0);
        // With equal numbers, the pre-release suffix puts 0.1.0-preview below v0.1.0.
        Assert.True(Updates.CompareVersions("0.1.0-preview", "v0.1.0") < 0);
        Assert.Equal(0, Updates.CompareVersions("v0.1.0-preview", "0.1.0-preview"));
    }

    /// <summary>
    /// Serves the folder with the release server stand-in while the action runs.
    /// </summary>
    static void Serve(string folder, Action action) {
        // Port 0 lets the OS pick a free port, which is read and then released so the Python
        // server can bind it.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        using (var server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Launcher.Stubs, "release-server.py") + "\" \"" + folder + "\" " + port) { UseShellExecute = false })) {
            Environment.SetEnvironmentVariable("RB3DX_UPDATES_URL", "http://127.0.0.1:" + port + "/releases");
            try {
                // Polls until the server accepts a TCP connection, so the action does not run
                // before the server has started; a refused connection counts as not ready yet.
                Launcher.Until(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
                action();
            } finally { server.Kill(); Environment.SetEnvironmentVariable("RB3DX_UPDATES_URL", "http://127.0.0.1:9/releases"); }
        }
    }

    /// <summary>
    /// The GUID in N format gives each call its own empty temp folder.
    /// </summary>
    static string Folder() { string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }

    /// <summary>
    /// A package holding update-probe.txt and a manifest that gives the file's hash, or another.
    /// </summary>
    static string Package(string folder, string name, string text, string hash = null) {
        string path = Path.Combine(folder, name);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
            using (var writer = new StreamWriter(zip.CreateEntry("update-probe.txt").Open())) writer.Write(text);
            // With no hash passed, the digest is the SHA-256 of the UTF-8 text in uppercase hex;
            // BitConverter gives "AB-CD" and Replace turns it into "ABCD".
            string digest = hash ?? BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "");
            using (var writer = new StreamWriter(zip.CreateEntry("application-manifest.json").Open())) writer.Write("{\"Version\":\"v0.2.0\",\"Files\":[{\"Path\":\"update-probe.txt\",\"Sha256\":\"" + digest + "\"}]}");
        }
        return path;
    }

    [Fact]
    public void CheckLatestOffersTheNewestReleaseThatIsNoDraftAndDownloadChecksIt() {
        string folder = Folder();
        // The folder is still empty here, so no release is offered and CheckLatest should return
        // null.
        Serve(folder, () => Assert.Null(Updates.CheckLatest()));
        Package(folder, "RockBand3DeluxeLauncher-v0.1.0-preview.zip", "old");
        Package(folder, "RockBand3DeluxeLauncher-v0.2.0.zip", "new");
        // The draft carries the highest version but must be skipped, which leaves v0.2.0 as the
        // newest.
        Package(folder, "RockBand3DeluxeLauncher-v0.3.0-draft.zip", "draft");
        Serve(folder, () => {
            ReleaseInfo release = Updates.CheckLatest();
            Assert.Equal("v0.2.0", release.Tag);
            string zip = Updates.Download(release, text => { });
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "RockBand3DeluxeLauncher-v0.2.0.zip")), File.ReadAllBytes(zip));
            File.Delete(zip);
            // The digest now differs from the served zip's, so Download should throw and leave no
            // file at the earlier path.
            release.Assets[0].Digest = "sha256:" + new string('0', 64);
            Assert.Throws<InvalidDataException>(() => Updates.Download(release, text => { }));
            Assert.False(File.Exists(zip));
        });
    }

    [Fact]
    public void InstallReplacesTheListedFilesOnlyWhenAllMatchTheManifest() {
        File.WriteAllText(Probe, "installed");
        string folder = Folder();
        // The manifest hash differs from the payload, so Install must refuse and leave the
        // installed probe untouched.
        var error = Assert.Throws<InvalidDataException>(() => Updates.Install(Package(folder, "bad.zip", "tampered", new string('0', 64))));
        Assert.Equal("update-probe.txt in the update does not match its manifest. Nothing was replaced.", error.Message);
        Assert.Equal("installed", File.ReadAllText(Probe));
        // The launcher that Install starts again finds no screen and exits.
        string display = Environment.GetEnvironmentVariable("DISPLAY");
        Environment.SetEnvironmentVariable("DISPLAY", ":none");
        // The old DISPLAY is restored even if Install throws; setting a null value removes the
        // variable.
        try { Updates.Install(Package(folder, "good.zip", "updated")); } finally { Environment.SetEnvironmentVariable("DISPLAY", display); }
        Assert.Equal("updated", File.ReadAllText(Probe));
        // The replaced file's previous content is kept beside it with an .old suffix.
        Assert.Equal("installed", File.ReadAllText(Probe + ".old"));
        string result = Path.Combine(GameFiles.AppRoot, "update-result.json");
        Assert.StartsWith("Updated to v0.2.0.", GameFiles.ReadJson<UpdateResult>(result).Message);
        File.Delete(result);
        // Once Install has returned, the marker should no longer report an install in progress.
        Assert.False(Updates.InstallationInProgress());
    }

    [Fact]
    public void AnInstallIsInProgressOnlyWhileItsProcessRuns() {
        string marker = Path.Combine(GameFiles.AppRoot, "update-in-progress");
        try {
            // The marker holds a process ID; this test's own process is running, so an install
            // counts as in progress.
            File.WriteAllText(marker, Process.GetCurrentProcess().Id.ToString());
            Assert.True(Updates.InstallationInProgress());
            // true exits at once, and after WaitForExit its ID names a finished process, so the
            // marker no longer counts.
            var finished = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }); finished.WaitForExit();
            File.WriteAllText(marker, finished.Id.ToString());
            Assert.False(Updates.InstallationInProgress());
        } finally { File.Delete(marker); }
    }
}
}
