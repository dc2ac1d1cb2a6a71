using System.Collections.Generic;
using System.Runtime.Serialization;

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
}
