using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace RockBand3DeluxeLauncher {
    /// <summary>
    /// Member names map to the snake_case JSON fields of a release listing, while the C# fields
    /// keep their own names.
    /// </summary>
    [DataContract]
    public sealed class ReleaseAsset {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "browser_download_url")] public string DownloadUrl;
        [DataMember(Name = "digest")] public string Digest;
        [DataMember(Name = "size")] public long Size;
    }
    [DataContract]
    public sealed class ReleaseInfo {
        [DataMember(Name = "tag_name")] public string Tag;
        [DataMember(Name = "draft")] public bool Draft;
        [DataMember(Name = "assets")] public List<ReleaseAsset> Assets;
    }
    /// <summary>
    /// Each file is identified by its relative Path and expected SHA-256 hash.
    /// </summary>
    [DataContract]
    public sealed class ApplicationFile {
        [DataMember] public string Path;
        [DataMember] public string Sha256;
    }
    [DataContract]
    public sealed class ApplicationManifest {
        [DataMember] public string Version;
        [DataMember] public List<ApplicationFile> Files;
    }
    [DataContract]
    public sealed class UpdateResult {
        [DataMember] public bool Success;
        [DataMember] public string Message;
    }
    /// <summary>
    /// Checks the release listing, downloads and verifies the application package, and replaces
    /// the application's files with it. RB3DX_UPDATES_URL points the listing elsewhere.
    /// </summary>
    public static class Updates {
        static string Listing { get { return Environment.GetEnvironmentVariable("RB3DX_UPDATES_URL") ?? "https://updates.example/rb3deluxe-pcport/releases"; } }
        /// <summary>
        /// Holds the id of the process that is replacing the files, so a marker left by an
        /// installer that died does not block the launcher.
        /// </summary>
        static string Marker { get { return Path.Combine(GameFiles.AppRoot, "update-in-progress"); } }
        public static bool InstallationInProgress() {
            try { using (Process.GetProcessById(int.Parse(File.ReadAllText(Marker)))) return true; } catch { return false; }
        }
        /// <summary>
        /// The listing is newest first, so the first release that is not a draft is the newest.
        /// </summary>
        public static ReleaseInfo CheckLatest() {
            using (WebResponse response = WebRequest.Create(Listing).GetResponse()) using (Stream stream = response.GetResponseStream())
                return ((List<ReleaseInfo>)new DataContractJsonSerializer(typeof(List<ReleaseInfo>)).ReadObject(stream)).FirstOrDefault(r => !r.Draft);
        }
        /// <summary>
        /// A leading v is ignored and numeric parts compare as numbers, so v0.10.0 is newer than
        /// 0.9.1. A pre-release suffix comes before the same version without one.
        /// </summary>
        public static int CompareVersions(string a, string b) {
            string[] x = a.TrimStart('v', 'V').Split(new[] { '-' }, 2), y = b.TrimStart('v', 'V').Split(new[] { '-' }, 2);
            int[] p = x[0].Split('.').Select(int.Parse).ToArray(), q = y[0].Split('.').Select(int.Parse).ToArray();
            for (int i = 0; i < Math.Max(p.Length, q.Length); i++) { int c = (i < p.Length ? p[i] : 0).CompareTo(i < q.Length ? q[i] : 0); if (c != 0) return c; }
            if (x.Length != y.Length) return x.Length < y.Length ? 1 : -1;
            return x.Length == 1 ? 0 : string.CompareOrdinal(x[1], y[1]);
        }
        public static ReleaseAsset PackageAsset(ReleaseInfo release) {
            ReleaseAsset asset = release.Assets == null ? null : release.Assets.FirstOrDefault(a => a.Name != null && a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            if (asset == null) throw new InvalidDataException("Release " + release.Tag + " has no application package.");
            return asset;
        }
        /// <summary>
        /// A file whose size or "sha256:&lt;hex&gt;" digest differs from the listing is deleted.
        /// </summary>
        public static string Download(ReleaseInfo release, Action<string> progress) {
            ReleaseAsset asset = PackageAsset(release);
            string path = Path.Combine(GameFiles.AppRoot, Path.GetFileName(asset.Name)), digest;
            long done = 0;
            using (WebResponse response = WebRequest.Create(asset.DownloadUrl).GetResponse()) using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(path)) using (SHA256 sha = SHA256.Create()) {
                byte[] buffer = new byte[81920]; int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                    output.Write(buffer, 0, n); sha.TransformBlock(buffer, 0, n, null, 0); done += n;
                    progress("Downloading " + release.Tag + "… " + done * 100 / Math.Max(1, asset.Size) + "%");
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                digest = "sha256:" + BitConverter.ToString(sha.Hash).Replace("-", "");
            }
            if (done == asset.Size && string.Equals(digest, asset.Digest, StringComparison.OrdinalIgnoreCase)) return path;
            File.Delete(path);
            throw new InvalidDataException("The downloaded update does not match the published size and checksum. Nothing was installed.");
        }
        static string Sha256(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
        /// <summary>
        /// Every file that application-manifest.json lists is checked before any is replaced. A
        /// replaced file is moved aside to .old first, because Windows lets a running program's
        /// file be renamed but not overwritten.
        /// </summary>
        public static void Install(string zip) {
            string staging = Path.Combine(GameFiles.AppRoot, "update-staging");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            ZipFile.ExtractToDirectory(zip, staging);
            ApplicationManifest manifest = GameFiles.ReadJson<ApplicationManifest>(Path.Combine(staging, "application-manifest.json"));
            foreach (ApplicationFile file in manifest.Files) {
                string staged = Path.Combine(staging, file.Path);
                if (!File.Exists(staged) || !string.Equals(Sha256(staged), file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(file.Path + " in the update does not match its manifest. Nothing was replaced.");
            }
            File.WriteAllText(Marker, Process.GetCurrentProcess().Id.ToString());
            try {
                foreach (ApplicationFile file in manifest.Files) {
                    string target = Path.Combine(GameFiles.AppRoot, file.Path), aside = target + ".old";
                    if (File.Exists(aside)) File.Delete(aside);
                    if (File.Exists(target)) File.Move(target, aside);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(staging, file.Path), target);
                }
                GameFiles.WriteJson(Path.Combine(GameFiles.AppRoot, "update-result.json"), new UpdateResult { Success = true, Message = "Updated to " + manifest.Version + ". Enjoy the new version." });
            } finally { File.Delete(Marker); }
            Directory.Delete(staging, true); File.Delete(zip);
            Process.Start(new ProcessStartInfo(typeof(Updates).Assembly.Location) { UseShellExecute = false });
        }
    }
}
