using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using RockBand3DeluxeLauncher;
using Xunit;

namespace RockBand3DeluxeLauncher.Tests {
/// <summary>
/// Imports run in the working directory that build.sh gives them, where \\?\ links to /.
/// </summary>
public class DlcTests {
    readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A stand-in package: the magic, the display name as UTF-16 big-endian at 0x411, then data.
    /// </summary>
    public static string Package(string magic, string name) {
        var bytes = new byte[0x2000]; new Random().NextBytes(bytes);
        Encoding.ASCII.GetBytes(magic).CopyTo(bytes, 0);
        Array.Clear(bytes, 0x411, 128); Encoding.BigEndianUnicode.GetBytes(name).CopyTo(bytes, 0x411);
        string path = Path.GetTempFileName(); File.WriteAllBytes(path, bytes); return path;
    }

    [Fact]
    public void ImportInstallsAPackageOnceAndRefusesOtherFiles() {
        string package = Package("CON ", "Stand-in Song");
        DlcImportResult result = DlcInstaller.Import(package, CancellationToken.None, null, root);
        Assert.False(result.AlreadyInstalled);
        Assert.Equal("Stand-in Song", result.Record.Name);
        Assert.Equal(0x2000, result.Record.Bytes);
        string content = Path.Combine(root, "0000000000000000", "45410914");
        Assert.True(File.Exists(Path.Combine(content, "00000002", result.Record.Id, Path.GetFileName(package))));
        Assert.True(File.Exists(Path.Combine(content, "Headers", "00000002", result.Record.Id + ".header")));
        Assert.Equal("Stand-in Song", DlcInstaller.ListInstalled(root).Single().Name);
        Assert.True(DlcInstaller.Import(package, CancellationToken.None, null, root).AlreadyInstalled);

        var error = Assert.Throws<IOException>(() => DlcInstaller.Import(Package("ZIP!", "Not a song"), CancellationToken.None, null, root));
        Assert.Equal("This file is not an Xbox 360 content package.", error.Message);
        Assert.Single(DlcInstaller.ListInstalled(root));
        Assert.Single(Directory.GetDirectories(Path.Combine(content, "00000002")));

        Directory.Delete(Path.Combine(content, "00000002", result.Record.Id), true);
        Assert.Empty(DlcInstaller.ListInstalled(root));
    }
}
}
