/*
 * Installs, updates, moves and removes a desktop app from a zip payload, keeping three things in
 * step: a JSON manifest in the install folder, an uninstall registry key, and the app's shortcuts.
 * Install checks the target and any previous location and asks running copies to close. It then
 * extracts and hash-checks every file into a staging folder beside the target, swaps the old owned
 * files into a sibling backup folder, moves the staged files in, and writes shortcuts, manifest
 * and registry. A failure before registration finishes undoes those steps in reverse. Uninstall
 * deletes only what the manifest lists, and the path helpers guard every file operation.
 */
namespace DranoTra {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Web.Script.Serialization;
    using Microsoft.Win32;

    public sealed class InstallEngine {
        public const string ProductId = "OBVORA.PDFCleaner.Desktop";
        public const string DisplayName = "OBVORA 去水印";
        public const string InstallFolderName = "HEMU去水印";
        /// <summary>
        /// Reserved name: the package may not contain it (see Install's structure check), because
        /// the installer writes this file itself after copying.
        /// </summary>
        public const string ManifestName = "OBVORA.install.json";
        /// <summary>
        /// Also reserved in the package; Install copies it from the separate uninstaller stream and
        /// adds it to the file map with its measured size and hash.
        /// </summary>
        public const string UninstallerName = "OBVORA-Uninstall.exe";
        /// <summary>
        /// Used as the key in normal mode; test mode replaces it with a per-root key from KeyFor.
        /// </summary>
        public const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OBVORA";
        public readonly PackageInfo Package;
        /// <summary>
        /// The 4 MB limit bounds how large a manifest ReadRecord will accept.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        /// <summary>
        /// Each factory is called at most once per Install, and Install disposes the stream it
        /// returns.
        /// </summary>
        private readonly Func<Stream> payload;
        private readonly Func<Stream> uninstaller;
        private readonly Action<ProgressInfo> report;

        public InstallEngine(PackageInfo package, Func<Stream> payload, Func<Stream> uninstaller, Action<ProgressInfo> report) {
            Package = package;
            this.payload = payload;
            this.uninstaller = uninstaller;
            // A null callback becomes a no-op so Emit can always call it; Install's nested engine
            // for removing an old location relies on this.
            this.report = report ?? delegate { };
        }

        /// <summary>
        /// Returns the absolute local folder path without a trailing separator. It rejects relative
        /// paths, network paths, bare drive roots, paths with a colon past the drive letter, the
        /// listed system and profile folders themselves, and paths under a junction or symbolic
        /// link. Subfolders of those listed folders are still accepted.
        /// </summary>
        public static string Canonical(string path) {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new InvalidOperationException("请选择完整的本地安装目录。");
            // Trimming the trailing separator keeps comparisons and Within's prefix test
            // consistent; for example "D:\Apps\X\" becomes "D:\Apps\X".
            string full = Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar);
            // "C:\" trims to "C:", whose length is 2, so a drive root fails the length test, while
            // "C:\a" with length 4 passes. Starting the colon search at index 2 skips the drive
            // letter's own colon.
            if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.Length < 4 || full.IndexOf(':', 2) >= 0) throw new InvalidOperationException("请选择本地磁盘中的独立文件夹。");
            string[] unsafeRoots = { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Personal), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
            // Only an exact match is refused, so "C:\Program Files\App" is allowed while
            // "C:\Program Files" is not.
            if (unsafeRoots.Any(p => !string.IsNullOrEmpty(p) && string.Equals(full, p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("请在所选位置新建 HEMU去水印 文件夹，不能直接安装到系统目录或个人目录。");
            NoReparseAncestors(full);
            return full;
        }

        /// <summary>
        /// Validates a path from the package or a manifest and returns it with backslashes. It
        /// rejects rooted paths, colons, NUL characters, empty segments from doubled or trailing
        /// slashes, "." and ".." segments, and segments ending in a dot or space, which Windows
        /// drops from file names. For example, "bin/app.dll" becomes "bin\app.dll", while
        /// "bin//app.dll" is refused.
        /// </summary>
        public static string RelativePath(string relative) {
            if (string.IsNullOrWhiteSpace(relative)) throw new InvalidDataException("安装包包含空文件路径。");
            string normalized = relative.Replace('/', '\\');
            if (Path.IsPathRooted(normalized) || normalized.IndexOf(':') >= 0 || normalized.IndexOf('\0') >= 0 || normalized.Split('\\').Any(p => p == ".." || p == "." || p.Length == 0 || p.EndsWith(".") || p.EndsWith(" ")))
                throw new InvalidDataException("安装包包含不安全的文件路径。");
            return normalized;
        }

        /// <summary>
        /// Adds the default folder name unless the chosen folder already has one of the three
        /// accepted names. For example, "D:\Tools" becomes "D:\Tools" plus InstallFolderName. The
        /// result then passes through Canonical's checks.
        /// </summary>
        public static string InstallDestination(string selected) {
            if (string.IsNullOrWhiteSpace(selected) || !Path.IsPathRooted(selected)) throw new InvalidOperationException("请选择完整的本地安装目录。");
            string full = Path.GetFullPath(selected.Trim()).TrimEnd('\\', '/');
            string name = Path.GetFileName(full);
            if (!string.Equals(name, InstallFolderName, StringComparison.OrdinalIgnoreCase) && !string.Equals(name, "OBVORA", StringComparison.OrdinalIgnoreCase) && !string.Equals(name, DisplayName, StringComparison.OrdinalIgnoreCase))
                full = Path.Combine(full, InstallFolderName);
            return Canonical(full);
        }

        /// <summary>
        /// Resolves a validated relative path under a root and requires the result to start with
        /// root plus a separator, so the root itself can never be returned. Every existing
        /// ancestor, including the root's own parents, is then checked for reparse points.
        /// </summary>
        public static string Within(string root, string relative) {
            string clean = RelativePath(relative);
            string full = Path.GetFullPath(Path.Combine(root, clean));
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("文件路径越过了安装目录。");
            NoReparseAncestors(full);
            return full;
        }

        /// <summary>
        /// Walks upward with GetDirectoryName, which returns null above the drive root and so ends
        /// the loop. Only entries that already exist are inspected, so a path whose tail is still
        /// to be created passes as long as its existing parents are plain folders.
        /// </summary>
        private static void NoReparseAncestors(string path) {
            for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
                if (File.Exists(current) || Directory.Exists(current)) {
                    FileAttributes a = File.GetAttributes(current);
                    if ((a & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("安装目录不能包含目录联接或符号链接，请选择普通文件夹。");
                }
            }
        }

        /// <summary>
        /// Returns null when the folder has no manifest, which marks a fresh location. When a
        /// manifest exists, it must match the product id, have both lists, list at most 20000
        /// files, match the requested mode, and record a root that canonicalises to this same
        /// folder; otherwise the method throws instead of returning a partial record.
        /// </summary>
        public InstallRecord ReadRecord(string target, bool testMode) {
            target = Canonical(target);
            string manifestPath = Within(target, ManifestName);
            if (!File.Exists(manifestPath)) return null;
            InstallRecord record = json.Deserialize<InstallRecord>(File.ReadAllText(manifestPath, Encoding.UTF8));
            if (record == null || record.ProductId != ProductId || record.Files == null || record.Shortcuts == null || record.Files.Count > 20000 || record.TestMode != testMode || !string.Equals(Canonical(record.Root), target, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("该目录的安装记录无效，请选择新目录。");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PackageFile f in record.Files) {
                // Each listed path must stay inside the target and be unique without regard to
                // case, so a later delete loop cannot leave the folder or visit one file twice.
                Within(target, f.Path);
                if (!seen.Add(RelativePath(f.Path))) throw new InvalidDataException("安装记录包含重复路径。");
            }
            return record;
        }

        /// <summary>
        /// Test mode derives the key from the first 24 hex digits of a SHA-256 of the lowercased
        /// root. Separate test roots therefore get separate keys, and roots that differ only in
        /// case share one.
        /// </summary>
        public static string KeyFor(string root, bool testMode) {
            if (!testMode) return RegistryPath;
            using (SHA256 sha = SHA256.Create())
                return @"Software\OBVORA\InstallerTests\" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
        }

        /// <summary>
        /// Checks the machine-wide key first, then the current user's. The stored string is
        /// returned as-is; Install canonicalises it before comparing it with the target.
        /// </summary>
        public static string ExistingLocation() {
            using (RegistryKey machine = Registry.LocalMachine.OpenSubKey(RegistryPath)) {
                string path = machine == null ? null : machine.GetValue("InstallLocation") as string;
                if (!string.IsNullOrEmpty(path)) return path;
            }
            using (RegistryKey user = Registry.CurrentUser.OpenSubKey(RegistryPath))
                return user == null ? null : user.GetValue("InstallLocation") as string;
        }

        /// <summary>
        /// Builds a session-local event name from a hash of the lowercased app executable path
        /// under the canonical target, so each install location has its own name; PrepareRunning
        /// signals it when it exists.
        /// </summary>
        public static string CloseEventName(string target) {
            using (SHA256 sha = SHA256.Create())
                return @"Local\OBVORA.UpdateClose." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.Combine(Canonical(target), "OBVORA.exe").ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
        }

        /// <summary>
        /// Keeps only processes whose main module is this target's executable; the comparison
        /// matches only when the target is already canonical. Processes that cannot be inspected or
        /// have exited are skipped. The caller owns and must dispose the returned list; rejected
        /// processes are disposed here.
        /// </summary>
        private static List<Process> Running(string target) {
            List<Process> running = new List<Process>();
            foreach (Process process in Process.GetProcessesByName("OBVORA")) {
                bool keep = false;
                try { keep = !process.HasExited && string.Equals(process.MainModule.FileName, Path.Combine(target, "OBVORA.exe"), StringComparison.OrdinalIgnoreCase); if (keep) running.Add(process); }
                catch (Win32Exception) { } catch (InvalidOperationException) { }
                finally { if (!keep) process.Dispose(); }
            }
            return running;
        }

        /// <summary>
        /// Quick check with no waiting; it is used right before live files are touched and again at
        /// the start of Uninstall.
        /// </summary>
        private static void CheckRunning(string target) {
            List<Process> running = Running(target);
            try { if (running.Count > 0) throw new RunningAppException(); }
            finally { foreach (Process process in running) process.Dispose(); }
        }

        /// <summary>
        /// Returns at once when nothing is running. If closing is not allowed, it throws
        /// RunningAppException. Otherwise it signals the close event, asks each window to close,
        /// and polls every 100 ms until all have exited, throwing after 15 seconds. Install calls
        /// it before changing anything on disk, so throwing here leaves the existing installation
        /// as it was.
        /// </summary>
        private void PrepareRunning(string target, bool closeRunning, CancellationToken cancel) {
            List<Process> running = Running(target);
            try {
                if (running.Count == 0) return;
                if (!closeRunning) throw new RunningAppException();
                cancel.ThrowIfCancellationRequested();
                Emit(0, "正在关闭旧版本", "等待 OBVORA 去水印正常退出，随后继续更新", true);
                try {
                    // A missing event is not an error; the window-close request below is still
                    // sent.
                    using (EventWaitHandle signal = EventWaitHandle.OpenExisting(CloseEventName(target))) signal.Set();
                } catch (WaitHandleCannotBeOpenedException) { }
                foreach (Process p in running) try { if (!p.HasExited) p.CloseMainWindow(); } catch (InvalidOperationException) { }
                Stopwatch wait = Stopwatch.StartNew();
                while (running.Any(p => !p.HasExited)) {
                    cancel.ThrowIfCancellationRequested();
                    if (wait.ElapsedMilliseconds > 15000) throw new InvalidOperationException("OBVORA 去水印尚未退出。请完成打开的保存对话框或关闭窗口，再重试更新。已有安装未改变。");
                    Thread.Sleep(100);
                }
            } finally { foreach (Process process in running) process.Dispose(); }
        }

        private void Emit(int percent, string phase, string detail, bool canCancel) {
            report(new ProgressInfo { Percent = percent, Phase = phase, Detail = detail, CanCancel = canCancel });
        }

        /// <summary>
        /// Returns the new record on success. A failure before registration completes restores the
        /// previous files, shortcuts and registry values and then rethrows. The staging folder is
        /// always removed.
        /// </summary>
        public InstallRecord Install(InstallOptions options, CancellationToken cancel) {
            string target = Canonical(options.Target);
            InstallRecord existing = ReadRecord(target, options.TestMode);
            // The target must be missing, empty, or hold a valid record for this mode. A foreign
            // folder with content is refused before anything happens.
            if (Directory.Exists(target) && existing == null && Directory.EnumerateFileSystemEntries(target).Any()) throw new InvalidOperationException("这个文件夹已有其他内容。请选择空文件夹，或此前安装的 OBVORA 去水印目录。");
            // Test mode takes the previous location from the options; normal mode takes it from
            // the registry.
            string previousTarget = options.TestMode ? options.PreviousTarget : ExistingLocation();
            InstallRecord previous = null;
            // A previous location counts only if it exists and differs from the target. It must
            // then have a valid record, or the install stops before any change.
            if (!string.IsNullOrEmpty(previousTarget) && Directory.Exists(previousTarget) && !string.Equals(Canonical(previousTarget), target, StringComparison.OrdinalIgnoreCase)) {
                previous = ReadRecord(previousTarget, options.TestMode);
                if (previous == null) throw new InvalidOperationException("旧安装位置没有有效记录。请先选择原目录修复安装，再更改位置。");
            }
            // Both the target and the old location are closed before any file work starts.
            PrepareRunning(target, options.CloseRunning, cancel);
            if (previous != null) PrepareRunning(previous.Root, options.CloseRunning, cancel);
            if (Package == null || Package.Files == null || Package.Files.Count == 0 || payload == null || uninstaller == null)
                throw new InvalidDataException("安装程序没有完整的应用文件，请重新获取安装包。");
            var map = new Dictionary<string, PackageFile>(StringComparer.OrdinalIgnoreCase);
            // Dictionary.Add throws if the package lists the same relative path twice, ignoring
            // case.
            foreach (PackageFile file in Package.Files) map.Add(RelativePath(file.Path), file);
            if (!map.ContainsKey("OBVORA.exe") || map.ContainsKey(ManifestName) || map.ContainsKey(UninstallerName)) throw new InvalidDataException("安装包结构不正确。");
            // These are the paths the current install at the target owns; only they may be
            // overwritten or moved into the backup.
            HashSet<string> previousFiles = existing == null ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : new HashSet<string>(existing.Files.Select(f => RelativePath(f.Path)), StringComparer.OrdinalIgnoreCase);
            foreach (string rel in map.Keys.Concat(new[] { UninstallerName })) {
                string path = Within(target, rel);
                // A file already at a destination but not owned by the recorded install is treated
                // as the user's own file, and the install stops.
                if (File.Exists(path) && !previousFiles.Contains(rel)) throw new InvalidOperationException("安装位置包含同名的个人文件，请换一个文件夹。");
            }
            // The requirement is twice the package size plus 32 MB; for example, a 200 MB package
            // needs 432 MB free. The checked block throws on overflow instead of wrapping.
            long needed = checked(Package.Size * 2 + 32L * 1024 * 1024);
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(target));
            if (drive.AvailableFreeSpace < needed) throw new InvalidOperationException("磁盘空间不足。请释放至少 " + (needed / 1024 / 1024) + " MB，或选择其他磁盘。");
            string parent = Path.GetDirectoryName(target);
            Directory.CreateDirectory(parent);
            // Stage and backup are siblings of the target on the same drive, so the File.Move
            // calls below stay on one volume. Their names are a prefix plus 32 hex digits, the
            // exact shape RemoveWorkingDirectory requires before deleting.
            string stage = Path.Combine(parent, ".obvora-stage-" + Guid.NewGuid().ToString("N"));
            string backup = Path.Combine(parent, ".obvora-backup-" + Guid.NewGuid().ToString("N"));
            // These lists record what was moved or created, so the catch block can undo exactly
            // those steps.
            List<string> installed = new List<string>();
            List<string> movedBackup = new List<string>();
            List<string> createdShortcuts = new List<string>();
            Dictionary<string, byte[]> replacedShortcuts = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            bool completed = false;
            bool registryChanged = false;
            // The snapshot is taken before any change; it is null when the key did not exist, and
            // restoring null just deletes the key.
            Dictionary<string, object> registryBackup = ReadRegistry(target, options.TestMode, !options.TestMode);
            Directory.CreateDirectory(stage);
            Directory.CreateDirectory(backup);
            try {
                Emit(0, "正在准备安装", "校验安装文件与可用空间", true);
                long completedBytes = 0;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Stopwatch progressClock = Stopwatch.StartNew();
                // Starting at -100 makes the first write report at once, since 0 minus -100 is at
                // least 70.
                long lastReport = -100;
                using (Stream data = payload())
                using (ZipArchive zip = new ZipArchive(data, ZipArchiveMode.Read)) {
                    foreach (ZipArchiveEntry entry in zip.Entries) {
                        cancel.ThrowIfCancellationRequested();
                        // Directory entries are skipped; folders are created from the file paths
                        // instead.
                        if (entry.FullName.EndsWith("/")) continue;
                        if (!entry.FullName.StartsWith("OBVORA/", StringComparison.Ordinal)) throw new InvalidDataException("安装包包含未知文件。");
                        // The required prefix checked above is cut off; the remainder is validated
                        // by RelativePath and must then match a manifest key exactly.
                        string rel = RelativePath(entry.FullName.Substring("OBVORA/".Length));
                        PackageFile file;
                        // Each entry must be listed, appear only once, and declare the listed size
                        // before any bytes are written.
                        if (!map.TryGetValue(rel, out file) || !seen.Add(rel) || entry.Length != file.Size) throw new InvalidDataException("安装文件清单与内容不一致。");
                        string output = Within(stage, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        using (Stream source = entry.Open())
                        using (FileStream destination = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
                        using (SHA256 sha = SHA256.Create()) {
                            byte[] buffer = new byte[128 * 1024]; long count = 0; int read;
                            while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                                cancel.ThrowIfCancellationRequested(); count += read;
                                // Reading stops as soon as the bytes exceed the listed size,
                                // whatever the entry header claimed.
                                if (count > file.Size) throw new InvalidDataException("安装文件长度异常。");
                                destination.Write(buffer, 0, read); sha.TransformBlock(buffer, 0, read, null, 0); completedBytes += read;
                                // Extraction covers 0 to 92 percent, reported at most every 70 ms;
                                // for example, 150 MB of 300 MB reports 46. Math.Max avoids
                                // dividing by zero.
                                if (progressClock.ElapsedMilliseconds - lastReport >= 70) { lastReport = progressClock.ElapsedMilliseconds; Emit((int)(completedBytes * 92L / Math.Max(Package.Size, 1)), "正在安装应用", "已写入 " + (completedBytes / 1024 / 1024) + " / " + (Package.Size / 1024 / 1024) + " MB", true); }
                            }
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            // The computed hash is uppercase hex without dashes, so the comparison
                            // ignores case.
                            if (count != file.Size || !string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装文件校验失败，请重新获取安装包。");
                        }
                    }
                }
                // Every listed file must have appeared exactly once in the archive.
                if (seen.Count != map.Count) throw new InvalidDataException("安装包缺少应用文件。");
                string uninstallerPath = Within(stage, UninstallerName);
                using (Stream source = uninstaller()) using (FileStream destination = File.Create(uninstallerPath)) source.CopyTo(destination);
                // Recording the uninstaller with its measured hash makes Uninstall delete it like
                // any other app file.
                map.Add(UninstallerName, new PackageFile { Path = UninstallerName, Size = new FileInfo(uninstallerPath).Length, Sha256 = HashFile(uninstallerPath) });
                cancel.ThrowIfCancellationRequested();
                // A last check, because the app may have started again during extraction; the
                // cancellation token is not checked after this point.
                CheckRunning(target);
                if (previous != null) CheckRunning(previous.Root);
                Emit(94, "正在完成安装", "设置应用入口与卸载支持", false);
                Directory.CreateDirectory(target);
                // The old owned files and the old manifest move into the backup, and movedBackup
                // keeps them in order so the rollback can reverse them. Paths that are already
                // missing are skipped.
                foreach (string rel in previousFiles.Concat(new[] { ManifestName })) {
                    string old = Within(target, rel);
                    if (File.Exists(old)) { string saved = Within(backup, rel); Directory.CreateDirectory(Path.GetDirectoryName(saved)); File.Move(old, saved); movedBackup.Add(rel); }
                }
                // Staged files are moved into place one by one, and each move is recorded so the
                // rollback deletes only these files.
                foreach (string rel in map.Keys) { string destination = Within(target, rel); Directory.CreateDirectory(Path.GetDirectoryName(destination)); File.Move(Within(stage, rel), destination); installed.Add(rel); }
                InstallRecord record = new InstallRecord { ProductId = ProductId, Root = target, Version = Package.Version, TestMode = options.TestMode, MachineWide = !options.TestMode, Files = map.Values.ToList(), Shortcuts = new List<string>() };
                if (!options.TestMode) {
                    // When moving from a machine-wide install, shortcuts that still point at the
                    // old location are rewritten to the new target. Their original bytes are kept
                    // so the rollback can put them back.
                    if (previous != null && previous.MachineWide) foreach (string shortcut in previous.Shortcuts) if (IsOwnedShortcut(shortcut, previous.Root, false)) { replacedShortcuts[shortcut] = File.ReadAllBytes(shortcut); WriteShortcut(shortcut, target); }
                    string programFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), DisplayName);
                    Directory.CreateDirectory(programFolder);
                    bool created;
                    // CreateShortcut reuses a link that already points here and reports created as
                    // false, so only brand-new links are deleted on rollback.
                    string shortcutPath = CreateShortcut(programFolder, DisplayName, target, out created);
                    if (created) createdShortcuts.Add(shortcutPath);
                    record.Shortcuts.Add(shortcutPath);
                    if (options.DesktopShortcut) { shortcutPath = CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), DisplayName, target, out created); if (created) createdShortcuts.Add(shortcutPath); record.Shortcuts.Add(shortcutPath); }
                }
                record.Shortcuts.AddRange(createdShortcuts);
                // Links from the earlier record at this target are kept only if they still resolve
                // to this executable. The Distinct call then removes the duplicates left by adding
                // createdShortcuts twice.
                if (existing != null) record.Shortcuts.AddRange(existing.Shortcuts.Where(p => IsOwnedShortcut(p, target, options.TestMode)));
                record.Shortcuts = record.Shortcuts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // The manifest is written as UTF-8 without a byte-order mark and added to
                // installed, so a failure in Register deletes it again.
                File.WriteAllText(Within(target, ManifestName), json.Serialize(record), new UTF8Encoding(false));
                installed.Add(ManifestName);
                // The flag is set before Register so that a key left half-written is also
                // restored.
                registryChanged = true;
                Register(record);
                // From here on, failures no longer roll back: the new install stands even if
                // removing the old location fails.
                completed = true;
                if (previous != null) {
                    // The old location is removed by a second engine that reports nothing; its
                    // failure only emits a note, and files it did not remove stay there.
                    try { new InstallEngine(Package, null, null, null).Uninstall(previous.Root, options.TestMode); }
                    catch (Exception) { Emit(99, "正在完成更新", "新版本已安装，旧目录中暂未移除的文件将保留", false); }
                }
                Emit(100, "安装完成", "OBVORA 去水印已准备就绪", false);
                return record;
            } catch {
                if (!completed) {
                    // Rollback runs in reverse order of the forward steps: new links, rewritten
                    // links, registry, installed files in reverse, backed-up files in reverse, and
                    // finally folders left empty.
                    foreach (string shortcut in createdShortcuts) if (IsOwnedShortcut(shortcut, target, options.TestMode)) File.Delete(shortcut);
                    foreach (KeyValuePair<string, byte[]> shortcut in replacedShortcuts) File.WriteAllBytes(shortcut.Key, shortcut.Value);
                    if (registryChanged) RestoreRegistry(target, options.TestMode, registryBackup, !options.TestMode);
                    foreach (string rel in ((IEnumerable<string>)installed).Reverse()) { string remove = Within(target, rel); if (File.Exists(remove)) File.Delete(remove); }
                    foreach (string rel in ((IEnumerable<string>)movedBackup).Reverse()) { string restore = Within(target, rel); Directory.CreateDirectory(Path.GetDirectoryName(restore)); File.Move(Within(backup, rel), restore); }
                    RemoveEmptyDirectories(target, installed.Concat(movedBackup));
                }
                throw;
            } finally {
                RemoveWorkingDirectory(parent, stage, ".obvora-stage-");
                // The backup is deleted after success, or when rollback emptied it; any files
                // still in it are left in place.
                if (completed || !Directory.EnumerateFiles(backup, "*", SearchOption.AllDirectories).Any()) RemoveWorkingDirectory(parent, backup, ".obvora-backup-");
            }
        }

        /// <summary>
        /// Deletes recursively only a direct child of parent named prefix plus 32 characters, and
        /// only when no ancestor is a reparse point.
        /// </summary>
        private static void RemoveWorkingDirectory(string parent, string path, string prefix) {
            string full = Path.GetFullPath(path);
            if (Path.GetDirectoryName(full) != Path.GetFullPath(parent) || !Path.GetFileName(full).StartsWith(prefix, StringComparison.Ordinal) || Path.GetFileName(full).Length != prefix.Length + 32)
                throw new InvalidOperationException("临时目录范围检查失败。");
            NoReparseAncestors(full);
            if (Directory.Exists(full)) Directory.Delete(full, true);
        }

        /// <summary>
        /// Collects each folder between an owned file and the root, deletes the empty ones deepest
        /// first, then deletes the root if it is empty. For example, "a\b\c.dll" yields root\a\b
        /// and then root\a. A folder that still holds user files survives.
        /// </summary>
        private static void RemoveEmptyDirectories(string root, IEnumerable<string> ownedFiles) {
            if (!Directory.Exists(root)) return;
            NoReparseAncestors(root);
            HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rel in ownedFiles) {
                string dir = Path.GetDirectoryName(Within(root, rel));
                while (dir.Length > root.Length) { dirs.Add(dir); dir = Path.GetDirectoryName(dir); }
            }
            foreach (string dir in dirs.OrderByDescending(p => p.Length)) { NoReparseAncestors(dir); if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
            if (!Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
        }

        /// <summary>
        /// Requires a valid record, refuses if the app is running, and deletes only listed files,
        /// owned shortcuts, the registry key when it points here, and the manifest.
        /// </summary>
        public void Uninstall(string target, bool testMode) {
            target = Canonical(target);
            InstallRecord record = ReadRecord(target, testMode);
            if (record == null) throw new InvalidOperationException("没有找到 OBVORA 去水印的安装记录，未删除任何文件。");
            CheckRunning(target);
            // Opening each file without sharing throws on a locked file before anything is
            // deleted, so a busy file stops the uninstall with nothing removed.
            foreach (PackageFile f in record.Files) { string p = Within(target, f.Path); if (File.Exists(p)) using (new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.None)) { } }
            Emit(0, "正在卸载 OBVORA 去水印", "只移除应用文件，保留个人文档与规则", false);
            int i = 0;
            // Progress is emitted after every 12 files and the file-removal phase covers 0 to 95
            // percent. With 120 files, at file 60 it reports 60 * 95 / 120 = 47.
            foreach (PackageFile f in record.Files) { string p = Within(target, f.Path); if (File.Exists(p)) File.Delete(p); if (++i % 12 == 0) Emit(i * 95 / record.Files.Count, "正在卸载 OBVORA 去水印", "正在移除应用文件", false); }
            // Only links that still resolve to this executable are deleted; in test mode none
            // qualify.
            foreach (string shortcut in record.Shortcuts) if (IsOwnedShortcut(shortcut, target, testMode)) File.Delete(shortcut);
            // Passing null values deletes the key without recreating it.
            RestoreRegistry(target, testMode, null, record.MachineWide);
            File.Delete(Within(target, ManifestName));
            RemoveEmptyDirectories(target, record.Files.Select(f => f.Path));
            Emit(100, "卸载完成", "你的个人 PDF 和规则已保留", false);
        }

        /// <summary>
        /// Returns lowercase hex, which Install's case-insensitive hash comparison accepts.
        /// </summary>
        public static string HashFile(string file) {
            using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The current user's hive is used in test mode or for records that are not machine-wide;
        /// the local machine's hive is used otherwise.
        /// </summary>
        private static RegistryKey RegistryHive(bool testMode, bool machineWide) { return testMode || !machineWide ? Registry.CurrentUser : Registry.LocalMachine; }

        private static Dictionary<string, object> ReadRegistry(string root, bool testMode, bool machineWide) {
            // Returns every value under the key, or null if the key is absent.
            using (RegistryKey key = RegistryHive(testMode, machineWide).OpenSubKey(KeyFor(root, testMode))) return key == null ? null : key.GetValueNames().ToDictionary(n => n, n => key.GetValue(n));
        }

        /// <summary>
        /// Leaves the key alone when it exists and records a different location. For example,
        /// rolling back D:\A while the key records D:\B changes nothing. Otherwise it deletes the
        /// key and, when a snapshot is given, recreates it from that snapshot.
        /// </summary>
        private static void RestoreRegistry(string root, bool testMode, Dictionary<string, object> values, bool machineWide) {
            string key = KeyFor(root, testMode);
            RegistryKey hive = RegistryHive(testMode, machineWide);
            using (RegistryKey current = hive.OpenSubKey(key)) if (current != null && !string.Equals(current.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase)) return;
            hive.DeleteSubKeyTree(key, false);
            if (values != null) using (RegistryKey restored = hive.CreateSubKey(key)) foreach (KeyValuePair<string, object> pair in values) restored.SetValue(pair.Key, pair.Value);
        }

        /// <summary>
        /// Writes the standard uninstall entry values; the same key is removed by RestoreRegistry.
        /// </summary>
        private static void Register(InstallRecord record) {
            using (RegistryKey key = RegistryHive(record.TestMode, record.MachineWide).CreateSubKey(KeyFor(record.Root, record.TestMode))) {
                key.SetValue("InstallLocation", record.Root); key.SetValue("DisplayName", DisplayName); key.SetValue("DisplayVersion", record.Version);
                key.SetValue("Publisher", "OBVORA"); key.SetValue("DisplayIcon", Path.Combine(record.Root, "OBVORA.exe"));
                // Quoting keeps the command valid when the install path contains spaces.
                string quoted = "\"" + Path.Combine(record.Root, UninstallerName) + "\" --uninstall";
                key.SetValue("UninstallString", quoted); key.SetValue("QuietUninstallString", quoted + " --silent");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is in kilobytes and is capped at int.MaxValue to fit a DWord.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, record.Files.Sum(f => f.Size) / 1024), RegistryValueKind.DWord);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }

        /// <summary>
        /// Opens the existing link through WScript.Shell late binding without saving it. Any error
        /// returns null, which never equals an executable path, so an unreadable link is treated as
        /// not owned. The COM objects are released in finally.
        /// </summary>
        private static string ShortcutTarget(string path) {
            object shell = null, link = null;
            try { shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); link = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path }); return link.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, link, null) as string; }
            catch { return null; }
            finally { if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>
        /// A link is owned only outside test mode, when it exists as a .lnk file inside the
        /// per-user or all-users desktop or the app's own Start menu folder, has no reparse
        /// ancestors, and targets this root's executable.
        /// </summary>
        private static bool IsOwnedShortcut(string path, string target, bool testMode) {
            if (testMode || string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return false;
            string full = Path.GetFullPath(path);
            string[] allowed = { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory).TrimEnd('\\') + "\\", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), DisplayName).TrimEnd('\\') + "\\", Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory).TrimEnd('\\') + "\\", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), DisplayName).TrimEnd('\\') + "\\" };
            if (!allowed.Any(p => full.StartsWith(p, StringComparison.OrdinalIgnoreCase))) return false;
            NoReparseAncestors(full);
            return string.Equals(ShortcutTarget(full), Path.Combine(target, "OBVORA.exe"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries "name.lnk", then "name (2).lnk", "name (3).lnk" and so on, returning the first
        /// existing link that already targets this executable. A link that points elsewhere is
        /// never overwritten.
        /// </summary>
        public static string CreateShortcut(string folder, string name, string target, out bool created) {
            created = false;
            string path = Path.Combine(folder, name + ".lnk");
            int n = 2;
            while (File.Exists(path)) {
                if (string.Equals(ShortcutTarget(path), Path.Combine(target, "OBVORA.exe"), StringComparison.OrdinalIgnoreCase)) return path;
                path = Path.Combine(folder, name + " (" + n++ + ").lnk");
            }
            NoReparseAncestors(path);
            WriteShortcut(path, target);
            created = true;
            return path;
        }

        /// <summary>
        /// Creates the link or overwrites it at path, setting the target, working folder, icon at
        /// index 0 and description, then saves it.
        /// </summary>
        private static void WriteShortcut(string path, string target) {
            NoReparseAncestors(path);
            object shell = null, link = null;
            try {
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                link = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
                link.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.Combine(target, "OBVORA.exe") });
                link.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target });
                link.GetType().InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.Combine(target, "OBVORA.exe") + ",0" });
                link.GetType().InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "OBVORA 去水印 · 本地 PDF 工具" });
                link.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
            } finally {
                if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
