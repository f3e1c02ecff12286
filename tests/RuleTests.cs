/*
 * Calls InstallEngine and Arguments in process, with no window and no child process, to check
 * refusals and path mapping. Engine builds a package record and a matching zip in memory, then
 * spoils one side. Each test checks the exact exception type, and for package faults the message,
 * and that nothing was left on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DranoTra;
using Xunit;

// The rules the jobs rest on, checked on the engine and the argument parser directly.
public class RuleTests {
  /// <summary>
  /// The package's single file is these 3 bytes.
  /// </summary>
  static readonly byte[] App = Encoding.UTF8.GetBytes("app");

  /// <summary>
  /// Uppercase hex with the dashes removed, e.g. "AB-CD" becomes "ABCD".
  /// </summary>
  static string Sha(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }

  // A package of one file, OBVORA.exe, spoilt as the case names; the zip holds the given entries.
  static InstallEngine Engine(string fault) {
    var file = new PackageFile { Path = "OBVORA.exe", Size = App.Length, Sha256 = Sha(App) };
    var entries = new List<string> { "OBVORA/OBVORA.exe" };
    // "size" records 4 bytes for 3; "hash" records the hash of other bytes.
    if (fault == "size") file.Size++;
    if (fault == "hash") file.Sha256 = Sha(new byte[] { 1, 2, 3 });
    // "unknown" adds a zip entry absent from the record; "missing" adds a record entry absent from
    // the zip. Any other fault, null included, keeps both sides matching.
    if (fault == "unknown") entries.Add("OBVORA/extra.dll");
    var package = new PackageInfo { Version = "1.0", Size = App.Length, Files = new List<PackageFile> { file } };
    if (fault == "missing") package.Files.Add(new PackageFile { Path = "lib.dll", Size = 1, Sha256 = Sha(new byte[1]) });
    var zip = new MemoryStream();
    // The archive must be disposed to write its central directory; leaveOpen keeps zip usable for
    // ToArray afterwards.
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
      foreach (string name in entries) using (Stream s = archive.CreateEntry(name).Open()) s.Write(App, 0, App.Length);
    // Each call returns a new stream over a copy of the zip, so the engine may open the package
    // more than once.
    return new InstallEngine(package, () => new MemoryStream(zip.ToArray()), () => new MemoryStream(new byte[] { 7 }), null);
  }

  static string NewTarget() { return Path.Combine(Path.GetTempPath(), "setup-rules-" + Guid.NewGuid().ToString("N"), "HEMU去水印"); }

  [Theory]
  [InlineData("size", "安装文件清单与内容不一致。")]
  [InlineData("hash", "安装文件校验失败，请重新获取安装包。")]
  [InlineData("unknown", "安装文件清单与内容不一致。")]
  [InlineData("missing", "安装包缺少应用文件。")]
  public void DamagedPackageIsRefusedAndLeavesNothingBehind(string fault, string message) {
    string target = NewTarget();
    Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Engine(fault).Install(new InstallOptions { Target = target, TestMode = true }, CancellationToken.None)).Message);
    // GetFileSystemEntries throws on a missing folder, so this also requires the parent to exist
    // after the refusal, only empty.
    Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(target)));
  }

  [Fact]
  public void FolderWithOtherContentOrAForeignRecordIsRefused() {
    string target = NewTarget();
    Directory.CreateDirectory(target);
    File.WriteAllText(Path.Combine(target, "report.pdf"), "x");
    // First refusal is a folder holding someone else's file; the second adds a record naming
    // another product, which is refused as bad data instead.
    Assert.Throws<InvalidOperationException>(() => Engine(null).Install(new InstallOptions { Target = target, TestMode = true }, CancellationToken.None));
    File.WriteAllText(Path.Combine(target, InstallEngine.ManifestName), "{\"ProductId\":\"Other\",\"Root\":\"" + target + "\",\"TestMode\":true,\"Files\":[],\"Shortcuts\":[]}");
    Assert.Throws<InvalidDataException>(() => Engine(null).Install(new InstallOptions { Target = target, TestMode = true }, CancellationToken.None));
    // Both refusals leave the two files untouched.
    Assert.Equal(2, Directory.GetFileSystemEntries(target).Length);
  }

  [Fact]
  public void PathsAreRefusedOrMappedAsTheEngineRequires() {
    Assert.Throws<InvalidOperationException>(() => InstallEngine.Canonical("relative/folder"));
    // Refused along with a relative path and the local application data folder itself.
    Assert.Throws<InvalidOperationException>(() => InstallEngine.Canonical("/ab"));
    Assert.Throws<InvalidOperationException>(() => InstallEngine.Canonical(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
    // A trailing slash is dropped.
    Assert.Equal("/tmp/apps", InstallEngine.Canonical("/tmp/apps/"));
    foreach (string bad in new[] { "../x", "a/./b", "a//b", "dir./x", "x ", "C:x" }) Assert.Throws<InvalidDataException>(() => InstallEngine.RelativePath(bad));
    // Each listed unsafe form is refused; a plain path has "/" mapped to "\".
    Assert.Equal("lib\\x.dll", InstallEngine.RelativePath("lib/x.dll"));
    Assert.Equal("/tmp/apps/HEMU去水印", InstallEngine.InstallDestination("/tmp/apps"));
    // /tmp/apps gains the HEMU去水印 folder, while /tmp/apps/OBVORA is kept as given.
    Assert.Equal("/tmp/apps/OBVORA", InstallEngine.InstallDestination("/tmp/apps/OBVORA"));
  }

  [Fact]
  public void ArgumentsRefuseWhatTheInstallerCannotRun() {
    Assert.False(Arguments.Parse(new[] { "--silent", "--test-mode", "--target", "/tmp/x" }).Uninstall);
    Assert.Throws<ArgumentException>(() => Arguments.Parse(new[] { "--silent", "--force" }));
    Assert.Throws<ArgumentException>(() => Arguments.Parse(new[] { "--silent", "--target" }));
    // Refused: an unknown flag, --target with no value, and both --test-mode and --test-run in
    // these shapes.
    Assert.Throws<ArgumentException>(() => Arguments.Parse(new[] { "--test-mode" }));
    Assert.Throws<ArgumentException>(() => Arguments.Parse(new[] { "--test-run", "--target", "/tmp/x" }));
  }
}
