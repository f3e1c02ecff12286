/*
 * Runs whole installer jobs end to end and checks what they leave on disk, in the current user's
 * registry and in the JSON lines they log or post. Each test works in its own new folder under the
 * temp path, so no two tests share an install. Silent jobs are judged by the last line of their
 * log file. Window jobs are fed page messages on standard input by Drive and judged by what they
 * print on standard output. Parallel test runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DranoTra;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each job runs the built Setup.exe through stubs/start, as the README starts it; the window's
// jobs need an X display (the README's test command runs under xvfb-run).
public class JobTests {
  /// <summary>
  /// Four "../" steps climb from the test binary folder to the folder holding stubs, so this path
  /// breaks if the build output depth changes.
  /// </summary>
  static readonly string Start = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/start"));

  /// <summary>
  /// The target sits in a fresh parent that is not created itself, so logs and any sibling folders
  /// the installer makes stay beside it and apart from other tests.
  /// </summary>
  static string NewTarget() { string parent = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(parent); return Path.Combine(parent, "HEMU去水印"); }
  /// <summary>
  /// The log lives in the parent, so removing the target leaves it readable and it never shows up
  /// among the target's entries.
  /// </summary>
  static string LogOf(string target) { return Path.Combine(Path.GetDirectoryName(target), "setup.log"); }

  static Process Run(string args) {
    // Callers quote their own paths inside args. Standard output is decoded as UTF-8 to match the
    // BOM-less UTF-8 lines CoreWebView2 writes.
    return Process.Start(new ProcessStartInfo("bash", "\"" + Start + "\" " + args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 });
  }

  static void SilentInstall(string target) {
    Process p = Run("--silent --test-mode --target \"" + target + "\" --log \"" + LogOf(target) + "\"");
    // Waits up to 120000 ms (two minutes). A hung job fails here instead of blocking the run.
    Assert.True(p.WaitForExit(120000));
    Assert.Equal(0, p.ExitCode);
    Assert.StartsWith("{\"type\":\"success\"", File.ReadLines(LogOf(target)).Last());
  }

  // Sends a start message as the page would, closes the window once the job has ended, and
  // returns every message the window posted.
  static List<string> Drive(Process p, string target) {
    // Writes UTF-8 without a byte order mark so the non-ASCII folder name arrives intact.
    // AutoFlush sends each line at once, since the window reads standard input line by line.
    var input = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
    input.WriteLine("{\"action\":\"start\",\"target\":\"" + target + "\",\"desktop\":true,\"closeRunning\":false}");
    var lines = new List<string>();
    // On the first success or error line it sends close. The window then exits, its output ends,
    // ReadLine returns null and the task finishes with that final line last in the list.
    Task read = Task.Run(() => { string line; while ((line = p.StandardOutput.ReadLine()) != null) { lines.Add(line); if (line.StartsWith("{\"type\":\"success\"") || line.StartsWith("{\"type\":\"error\"")) input.WriteLine("{\"action\":\"close\"}"); } });
    // If the job stalls, the failure message shows every line posted so far.
    Assert.True(read.Wait(120000), string.Join("\n", lines));
    return lines;
  }

  /// <summary>
  /// True only when the key exists and its InstallLocation equals this exact target, so an old and
  /// a new install are told apart by folder.
  /// </summary>
  static bool Registered(string target) { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InstallEngine.KeyFor(target, true))) return key != null && (string)key.GetValue("InstallLocation") == target; }

  [Fact]
  public void SilentInstallPutsTheAppRecordAndKeyInPlace() {
    string target = NewTarget();
    SilentInstall(target);
    foreach (string name in new[] { "OBVORA.exe", InstallEngine.UninstallerName, InstallEngine.ManifestName }) Assert.True(File.Exists(Path.Combine(target, name)), name);
    Assert.True(Registered(target));
  }

  [Fact]
  public void SilentUpdateInPlaceKeepsTheUsersFiles() {
    string target = NewTarget();
    SilentInstall(target);
    File.WriteAllText(Path.Combine(target, "notes.txt"), "mine");
    // Installs again over the existing one; notes.txt is not in the install record and must
    // survive.
    SilentInstall(target);
    Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "notes.txt")));
    Assert.True(File.Exists(Path.Combine(target, "OBVORA.exe")));
    // After the update, no folder matching .obvora-* may remain beside the target.
    Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(target), ".obvora-*"));
  }

  [Fact]
  public void SilentUninstallThroughTheInstalledUninstallerRemovesOnlyWhatItRecorded() {
    string target = NewTarget(), log = Path.Combine(Path.GetDirectoryName(target), "uninstall.log");
    SilentInstall(target);
    File.WriteAllText(Path.Combine(target, "notes.txt"), "mine");
    Process p = Run("\"" + Path.Combine(target, InstallEngine.UninstallerName) + "\" --uninstall --silent --test-mode --target \"" + target + "\" --log \"" + log + "\"");
    // Main starts a copy from the cache folder and returns at once; the copy writes the log.
    Assert.True(p.WaitForExit(120000));
    // Polls up to 600 × 100 ms, 60 seconds, until the log holds a JSON line with a type field.
    for (int i = 0; i < 600 && !(File.Exists(log) && File.ReadAllText(log).Contains("{\"type\":")); i++) System.Threading.Thread.Sleep(100);
    Assert.StartsWith("{\"type\":\"success\"", File.ReadLines(log).Last());
    // Only the user's file is left, so the target folder stays while everything the install
    // recorded is gone.
    Assert.Equal(new[] { Path.Combine(target, "notes.txt") }, Directory.GetFileSystemEntries(target));
    Assert.False(Registered(target));
  }

  [Fact]
  public void WindowTestRunInstallsAndClosesByItself() {
    string target = NewTarget();
    // --test-run gets no input on standard input and must finish and exit unaided.
    Process p = Run("--test-mode --test-run --target \"" + target + "\" --log \"" + LogOf(target) + "\"");
    Assert.True(p.WaitForExit(120000));
    Assert.StartsWith("{\"type\":\"success\"", File.ReadLines(LogOf(target)).Last());
    Assert.True(File.Exists(Path.Combine(target, "OBVORA.exe")));
  }

  [Fact]
  public void WindowUninstallRunAsTheRegisteredUninstallStringRemovesTheInstall() {
    string target = NewTarget();
    SilentInstall(target);
    List<string> posted = Drive(Run("\"" + Path.Combine(target, InstallEngine.UninstallerName) + "\" --uninstall --test-mode --target \"" + target + "\""), target);
    Assert.Contains("\"mode\":\"uninstall\"", posted.First());
    Assert.StartsWith("{\"type\":\"success\"", posted.Last());
    // Here nothing was added by the user, so the whole folder goes.
    Assert.False(Directory.Exists(target));
    Assert.False(Registered(target));
  }

  [Fact]
  public void WindowMovesAnInstallToAnotherFolder() {
    string old = NewTarget(), target = NewTarget();
    SilentInstall(old);
    // The window starts on the old install, but the start message names a new folder, so the job
    // moves the install.
    List<string> posted = Drive(Run("--test-mode --target \"" + old + "\""), target);
    Assert.StartsWith("{\"type\":\"success\"", posted.Last());
    Assert.Contains(posted, line => line.StartsWith("{\"Type\":\"progress\""));
    Assert.True(File.Exists(Path.Combine(target, "OBVORA.exe")));
    Assert.True(Registered(target));
    Assert.False(Directory.Exists(old));
    Assert.False(Registered(old));
  }

  [Fact]
  public void WindowPreviewChangesNothing() {
    string target = NewTarget();
    // A preview run ends with an error message and creates nothing.
    List<string> posted = Drive(Run("--preview --test-mode --target \"" + target + "\""), target);
    Assert.StartsWith("{\"type\":\"error\"", posted.Last());
    Assert.False(Directory.Exists(target));
  }
}
