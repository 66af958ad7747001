/*
 * Decides whether the local program is current and, if it is not, replaces it before starting it.
 * RunAsync reads a JSON config from the base folder, downloads a JSON manifest, and compares the
 * SHA-256 of the local target executable with the manifest's exeSha256. On a mismatch,
 * TryUpdateExeAsync downloads the bare executable or a zip package into a temp folder, checks
 * hashes, stops same-named processes in this session, backs up, copies and checks again. Progress
 * is sent as LauncherProgress reports climbing from 0 to 100, and the outcome is returned as a
 * LaunchResult. Manifest problems and failed updates fall back to launching the executable already
 * present.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace MageLauncher
{
    /// <summary>
    /// Shape of the config JSON; keys map to properties through the DataMember names, and keys that
    /// are missing leave null or false.
    /// </summary>
    [DataContract]
    internal sealed class LauncherConfig
    {
        [DataMember(Name = "manifestUrl")]
        public string ManifestUrl { get; set; }

        [DataMember(Name = "appExeName")]
        public string AppExeName { get; set; }

        /// <summary>
        /// Process name without extension, used to find running instances to stop; RunAsync derives
        /// it from the executable name when this is blank.
        /// </summary>
        [DataMember(Name = "processName")]
        public string ProcessName { get; set; }

        /// <summary>
        /// When true, LaunchApp starts the program with the elevation verb.
        /// </summary>
        [DataMember(Name = "runAsAdmin")]
        public bool RunAsAdmin { get; set; }
    }

    /// <summary>
    /// Server manifest. exeSha256 is the hash of the executable itself, while packageUrl and
    /// packageSha256 describe an optional zip whose own hash is checked before extraction.
    /// </summary>
    [DataContract]
    internal sealed class UpdateManifest
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "notes")]
        public string Notes { get; set; }

        [DataMember(Name = "exeUrl")]
        public string ExeUrl { get; set; }

        [DataMember(Name = "exeSha256")]
        public string ExeSha256 { get; set; }

        [DataMember(Name = "packageUrl")]
        public string PackageUrl { get; set; }

        [DataMember(Name = "packageSha256")]
        public string PackageSha256 { get; set; }

        /// <summary>
        /// Only "zip" in any case enables the package path; a missing value is treated as zip.
        /// </summary>
        [DataMember(Name = "packageType")]
        public string PackageType { get; set; }

        /// <summary>
        /// Executable path relative to the base folder; it overrides appExeName when set and must
        /// resolve inside the base folder.
        /// </summary>
        [DataMember(Name = "entryExe")]
        public string EntryExe { get; set; }
    }

    /// <summary>
    /// Immutable outcome of RunAsync, built only through Ok and Fail; version and notes are carried
    /// along so the form can show them even on failure.
    /// </summary>
    internal sealed class LaunchResult
    {
        private LaunchResult(bool success, string message, string remoteVersion, string notes)
        {
            Success = success;
            Message = message;
            RemoteVersion = remoteVersion;
            Notes = notes;
        }

        public bool Success { get; private set; }
        public string Message { get; private set; }
        public string RemoteVersion { get; private set; }
        public string Notes { get; private set; }

        public static LaunchResult Ok(string message, string remoteVersion, string notes)
        {
            return new LaunchResult(true, message, remoteVersion, notes);
        }

        public static LaunchResult Fail(string message, string remoteVersion = null, string notes = null)
        {
            return new LaunchResult(false, message, remoteVersion, notes);
        }
    }

    /// <summary>
    /// Immutable progress snapshot; Percent is not range-checked here, and the form clamps it.
    /// </summary>
    internal sealed class LauncherProgress
    {
        public LauncherProgress(string message, int percent, string remoteVersion = null, string notes = null)
        {
            Message = message;
            Percent = percent;
            RemoteVersion = remoteVersion;
            Notes = notes;
        }

        public string Message { get; private set; }
        public int Percent { get; private set; }
        public string RemoteVersion { get; private set; }
        public string Notes { get; private set; }
    }

    internal sealed class LauncherService
    {
        private const string ConfigFileName = "launcher.config.json";
        private const string LocalVersionFileName = "current-version.txt";
        /// <summary>
        /// Pause before each launch after a successful up-to-date check or update;
        /// DelayBeforeLaunchAsync's message states this duration as text, so the two must change
        /// together.
        /// </summary>
        private const int LaunchPreparationDelayMs = 2600;

        private readonly string _baseDir;
        private readonly string _configPath;
        /// <summary>
        /// Receives the manifest version after a successful update.
        /// </summary>
        private readonly string _localVersionPath;

        public LauncherService(string baseDir)
        {
            _baseDir = baseDir;
            _configPath = Path.Combine(_baseDir, ConfigFileName);
            _localVersionPath = Path.Combine(_baseDir, LocalVersionFileName);
            // Adds TLS 1.2 to the process-wide ServicePointManager protocols without removing any
            // already enabled, so it affects every connection in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Stages: config, manifest, hash comparison, optional update, launch. Failures before the
        /// update become a launch of the existing executable or a Fail result rather than an
        /// exception. Cancellation escapes as OperationCanceledException from the manifest catch,
        /// the launch delay or the update.
        /// </summary>
        public async Task<LaunchResult> RunAsync(IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
        {
            progress.Report(new LauncherProgress("설정 로드 중...", 0));

            LauncherConfig config;
            // A missing file, unparsable JSON, a null object or a blank manifestUrl all stop here
            // with Fail, and nothing is launched.
            if (!TryLoadJson(_configPath, out config) || config == null || string.IsNullOrWhiteSpace(config.ManifestUrl))
            {
                return LaunchResult.Fail("launcher.config.json 파일이 없거나 형식이 잘못되었습니다.");
            }

            // Example: with appExeName and processName both blank, the built-in executable name is
            // used and the process name is that name without .exe.
            string appExeName = string.IsNullOrWhiteSpace(config.AppExeName) ? "Mage.exe" : config.AppExeName.Trim();
            string processName = string.IsNullOrWhiteSpace(config.ProcessName)
                ? Path.GetFileNameWithoutExtension(appExeName)
                : config.ProcessName.Trim();
            bool runAsAdmin = config.RunAsAdmin;

            UpdateManifest manifest;
            try
            {
                progress.Report(new LauncherProgress("최신 정보 확인 중...", 10));
                manifest = await DownloadManifestAsync(config.ManifestUrl.Trim(), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A cancelled token turns the failure into OperationCanceledException here, so
                // closing the window does not fall through to launching the old program.
                cancellationToken.ThrowIfCancellationRequested();
                return LaunchCurrent(appExeName, "manifest 다운로드 실패: " + ex.Message, null, null, runAsAdmin);
            }

            // Null-conditional access keeps these flags false for a null manifest, and the check
            // below rejects it.
            bool hasExeUrl = !string.IsNullOrWhiteSpace(manifest?.ExeUrl);
            bool hasExeSha = !string.IsNullOrWhiteSpace(manifest?.ExeSha256);
            bool hasPackageUrl = !string.IsNullOrWhiteSpace(manifest?.PackageUrl);
            bool hasPackageSha = !string.IsNullOrWhiteSpace(manifest?.PackageSha256);
            // exeSha256 is required in every case because the installed file is compared with it.
            // A source is also required: either exeUrl, or both package fields. Example: a
            // manifest with packageUrl and packageSha256 but no exeSha256 is rejected, and the
            // existing program is launched.
            if (manifest == null || !hasExeSha || (!hasExeUrl && !(hasPackageUrl && hasPackageSha)))
            {
                return LaunchCurrent(
                    appExeName,
                    "manifest 데이터가 올바르지 않습니다(exeSha256 + exeUrl 또는 packageUrl/packageSha256 필요).",
                    null,
                    null,
                    runAsAdmin);
            }

            string targetExeName = string.IsNullOrWhiteSpace(manifest.EntryExe) ? appExeName : manifest.EntryExe.Trim();
            // Rejects entryExe values such as ..\other.exe or an absolute path elsewhere, which
            // would otherwise be overwritten and launched outside the base folder; the fallback
            // then launches appExeName.
            if (!IsPathInsideBaseDir(targetExeName))
            {
                return LaunchCurrent(
                    appExeName,
                    "manifest entryExe 경로가 올바르지 않습니다.",
                    null,
                    null,
                    runAsAdmin);
            }

            // An empty hash means the file is missing or unreadable, and it counts as needing an
            // update.
            string localTargetSha256 = ComputeSha256OrEmpty(Path.Combine(_baseDir, targetExeName));
            string expectedExeSha = (manifest.ExeSha256 ?? string.Empty).Trim().ToLowerInvariant();
            // The comparison ignores case, so an upper-case hex hash in the manifest still matches
            // the lower-case value ComputeSha256 produces.
            bool needUpdate = localTargetSha256.Length == 0
                              || !string.Equals(localTargetSha256, expectedExeSha, StringComparison.OrdinalIgnoreCase);

            progress.Report(new LauncherProgress(
                needUpdate ? "업데이트 필요. 다운로드 준비 중..." : "최신 버전입니다. 실행 준비 중...",
                needUpdate ? 15 : 100,
                manifest.Version,
                manifest.Notes));

            // Up to date: report, wait, then launch the target without touching any files.
            if (!needUpdate)
            {
                await DelayBeforeLaunchAsync(progress, cancellationToken).ConfigureAwait(false);
                return LaunchApp(targetExeName, "최신 버전 확인 완료.", manifest.Version, manifest.Notes, runAsAdmin);
            }

            // TryUpdateExeAsync turns ordinary failures into false but rethrows when cancellation
            // was requested.
            bool updated = await TryUpdateExeAsync(processName, targetExeName, manifest, progress, cancellationToken).ConfigureAwait(false);
            if (!updated)
            {
                // Launches whatever target file the rollback left in place; if none exists,
                // LaunchApp returns a missing-file Fail.
                return LaunchCurrent(targetExeName, "업데이트 실패. 기존 파일로 실행합니다.", manifest.Version, manifest.Notes, runAsAdmin);
            }

            progress.Report(new LauncherProgress("업데이트 완료. 실행 중...", 100));
            await DelayBeforeLaunchAsync(progress, cancellationToken).ConfigureAwait(false);
            return LaunchApp(targetExeName, "업데이트 완료.", manifest.Version, manifest.Notes, runAsAdmin);
        }

        /// <summary>
        /// Resolves the path against the base folder and accepts it only if the result lies
        /// strictly below it. With base C:\app\, sub\x.exe resolves to C:\app\sub\x.exe and passes,
        /// while ..\x.exe resolves to C:\x.exe and fails. The trailing separator stops a sibling
        /// such as C:\app2 from passing a prefix test. The length check rejects a path that
        /// resolves to the base itself. Any exception during resolution counts as outside.
        /// </summary>
        private bool IsPathInsideBaseDir(string relativePath)
        {
            try
            {
                // An empty base folder falls back to the current directory.
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(_baseDir) ? "." : _baseDir);
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }

                string full = Path.GetFullPath(Path.Combine(baseFull, relativePath));
                return full.Length > baseFull.Length
                       && full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static async Task DelayBeforeLaunchAsync(IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
        {
            progress.Report(new LauncherProgress("실행 준비 중... 2.6초 후 시작합니다.", 100));
            // Cancellation during the wait throws out of RunAsync before anything is launched.
            await Task.Delay(LaunchPreparationDelayMs, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A network error, the 20-second timeout, a non-success status from
        /// EnsureSuccessStatusCode or unparsable JSON all throw to RunAsync, which then launches
        /// the existing program.
        /// </summary>
        private async Task<UpdateManifest> DownloadManifestAsync(string manifestUrl, CancellationToken cancellationToken)
        {
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(20);
                using (HttpResponseMessage response = await client.GetAsync(manifestUrl, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    UpdateManifest manifest;
                    if (!TryDeserializeJson(raw, out manifest))
                    {
                        throw new InvalidOperationException("manifest json parse failed");
                    }
                    return manifest;
                }
            }
        }

        /// <summary>
        /// Order: download to a unique temp folder, verify the download hash, extract and verify
        /// when using a package, stop running instances, back up the current target, copy, verify
        /// again, record the version. Any exception restores the target from the backup and returns
        /// false, unless cancellation was requested. The temp folder is deleted in every case.
        /// </summary>
        private async Task<bool> TryUpdateExeAsync(
            string processName,
            string targetExeName,
            UpdateManifest manifest,
            IProgress<LauncherProgress> progress,
            CancellationToken cancellationToken)
        {
            // The GUID folder name keeps separate runs from colliding in the temp directory.
            string tempRoot = Path.Combine(Path.GetTempPath(), "MageLauncher", Guid.NewGuid().ToString("N"));
            // Falls back to the bare executable path when the package fields are incomplete or
            // packageType names anything other than zip.
            bool usePackage = !string.IsNullOrWhiteSpace(manifest.PackageUrl)
                              && !string.IsNullOrWhiteSpace(manifest.PackageSha256)
                              && string.Equals((manifest.PackageType ?? "zip").Trim(), "zip", StringComparison.OrdinalIgnoreCase);
            string downloadFileName = GetPackageFileName(usePackage ? manifest.PackageUrl : null, targetExeName);
            string downloadPath = Path.Combine(tempRoot, usePackage ? downloadFileName : targetExeName);
            string extractedExePath = Path.Combine(tempRoot, targetExeName);
            string targetExePath = Path.Combine(_baseDir, targetExeName);
            Directory.CreateDirectory(tempRoot);
            // Needed when targetExeName contains subfolders, so the downloaded file's parent
            // folder exists inside the temp root.
            Directory.CreateDirectory(Path.GetDirectoryName(downloadPath));
            string backupRoot = Path.Combine(_baseDir, "_backup");
            Directory.CreateDirectory(backupRoot);
            // The backup name is the target path plus a timestamp to the second and .bak, placed
            // under _backup in the base folder; the next line creates any subfolders of the target
            // path there.
            string backupExePath = Path.Combine(backupRoot, targetExeName + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak");
            Directory.CreateDirectory(Path.GetDirectoryName(backupExePath));

            try
            {
                progress.Report(new LauncherProgress(usePackage ? "압축 파일 다운로드 중..." : "파일 다운로드 중...", 25));
                string downloadUrl = usePackage ? manifest.PackageUrl.Trim() : manifest.ExeUrl.Trim();
                // The download is checked against packageSha256 for a package and against
                // exeSha256 for a bare executable.
                string expectedDownloadSha = usePackage ? manifest.PackageSha256 : (manifest.ExeSha256 ?? string.Empty);
                expectedDownloadSha = expectedDownloadSha.Trim();

                await DownloadFileWithProgressAsync(downloadUrl, downloadPath, progress, cancellationToken).ConfigureAwait(false);
                string localDownloadSha = ComputeSha256(downloadPath);
                // A mismatch aborts before any running process is stopped or the installed target
                // is touched.
                if (!string.Equals(localDownloadSha, expectedDownloadSha, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("다운로드 파일 해시가 일치하지 않습니다.");
                }

                string sourceExePath = downloadPath;
                string expectedExeSha = (manifest.ExeSha256 ?? string.Empty).Trim();
                if (usePackage)
                {
                    progress.Report(new LauncherProgress("압축 해제 중...", 87));
                    // For a package, the executable inside must also match exeSha256, so the zip
                    // and the executable are verified separately.
                    ExtractExeFromZip(downloadPath, targetExeName, extractedExePath);
                    string localExeSha = ComputeSha256(extractedExePath);
                    if (!string.Equals(localExeSha, expectedExeSha, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("압축 해제된 파일 해시가 일치하지 않습니다.");
                    }
                    sourceExePath = extractedExePath;
                }

                progress.Report(new LauncherProgress("실행 중인 프로세스 종료 중...", 88));
                // Running instances are stopped only after every download check has passed, so a
                // bad download never closes the running program.
                KillProcessesInCurrentSession(processName);

                string targetDir = Path.GetDirectoryName(targetExePath);
                if (!string.IsNullOrWhiteSpace(targetDir) && !Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // No backup is made when the target does not exist yet, and rollback then has
                // nothing to restore.
                if (File.Exists(targetExePath))
                {
                    File.Copy(targetExePath, backupExePath, true);
                }

                progress.Report(new LauncherProgress("업데이트 적용 중...", 94));
                File.Copy(sourceExePath, targetExePath, true);
                // Checks the hash again after copying; a mismatch sends control to the rollback in
                // the catch.
                string localTargetSha = ComputeSha256(targetExePath);
                if (!string.Equals(localTargetSha, expectedExeSha, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("교체 후 파일 해시가 일치하지 않습니다.");
                }

                if (!string.IsNullOrWhiteSpace(manifest.Version))
                {
                    // The version file is written only after the post-copy hash check passes.
                    File.WriteAllText(_localVersionPath, manifest.Version.Trim(), Encoding.UTF8);
                }

                return true;
            }
            catch
            {
                TryRollbackSingleExe(targetExePath, backupExePath);
                // Rollback runs before this check, so a cancelled update still restores any backup
                // before OperationCanceledException reaches RunAsync.
                cancellationToken.ThrowIfCancellationRequested();
                return false;
            }
            finally
            {
                // Deletion errors are swallowed, so a locked temp file does not change the result.
                TryDeleteDirectory(tempRoot);
            }
        }

        /// <summary>
        /// Takes the last path segment of an absolute package URL; LocalPath excludes the query
        /// string, so a URL whose path is /files/pkg.zip yields pkg.zip. A relative or unparsable
        /// URL, or a path ending in a slash, falls back to the target name with .zip, so app.exe
        /// gives app.zip. A null URL also gets the fallback.
        /// </summary>
        private static string GetPackageFileName(string packageUrl, string targetExeName)
        {
            if (!string.IsNullOrWhiteSpace(packageUrl))
            {
                try
                {
                    Uri uri = new Uri(packageUrl, UriKind.Absolute);
                    string fileName = Path.GetFileName(uri.LocalPath);
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        return fileName;
                    }
                }
                catch
                {
                    // ignore and fallback
                }
            }

            return Path.GetFileNameWithoutExtension(targetExeName) + ".zip";
        }

        /// <summary>
        /// Picks the entry in two passes. The first looks for an entry whose full path equals
        /// targetExeName, ignoring case and treating backslashes as slashes. The second takes the
        /// first entry whose file name alone equals targetExeName. Example: for target app.exe, an
        /// entry build/app.exe matches only in the second pass. A target with a subfolder such as
        /// bin/app.exe can match only in the first pass, because the second compares against the
        /// whole target string.
        /// </summary>
        private static void ExtractExeFromZip(string zipPath, string targetExeName, string outputPath)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                ZipArchiveEntry entry = null;
                for (int i = 0; i < archive.Entries.Count; i++)
                {
                    ZipArchiveEntry item = archive.Entries[i];
                    if (item == null)
                    {
                        continue;
                    }
                    if (string.Equals(item.FullName.Replace('\\', '/'), targetExeName.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    {
                        entry = item;
                        break;
                    }
                }

                if (entry == null)
                {
                    for (int i = 0; i < archive.Entries.Count; i++)
                    {
                        ZipArchiveEntry item = archive.Entries[i];
                        if (item == null)
                        {
                            continue;
                        }
                        if (string.Equals(Path.GetFileName(item.FullName), targetExeName, StringComparison.OrdinalIgnoreCase))
                        {
                            entry = item;
                            break;
                        }
                    }
                }

                if (entry == null)
                {
                    // Thrown into TryUpdateExeAsync's catch, which rolls back and reports failure.
                    throw new InvalidOperationException("압축 파일에서 대상 실행 파일을 찾을 수 없습니다.");
                }

                string outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                using (Stream inputStream = entry.Open())
                using (FileStream outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    inputStream.CopyTo(outputStream);
                }
            }
        }

        /// <summary>
        /// Streams the body to disk in 80 KB chunks and reports after each chunk;
        /// ResponseHeadersRead returns once the headers arrive, so the whole body is not buffered
        /// in memory first.
        /// </summary>
        private async Task DownloadFileWithProgressAsync(
            string url,
            string destinationPath,
            IProgress<LauncherProgress> progress,
            CancellationToken cancellationToken)
        {
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(5);
                using (HttpResponseMessage response = await client
                    .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // ContentLength is null when the server sends no length, which selects the
                    // fixed 25 percent branch below.
                    long? totalLength = response.Content.Headers.ContentLength;

                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[81920];
                        long totalRead = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                            totalRead += read;

                            int percent;
                            if (totalLength.HasValue && totalLength.Value > 0)
                            {
                                double ratio = (double)totalRead / totalLength.Value;
                                // Maps the download onto 25 to 85 percent. Example: 30 MB read of
                                // 60 MB gives a ratio of 0.5, so 25 + 30 = 55. The cap holds the
                                // value at 85 if more bytes arrive than declared.
                                percent = 25 + (int)Math.Round(ratio * 60.0);
                                if (percent > 85)
                                {
                                    percent = 85;
                                }
                                // Uses 1048576 bytes per MB for the displayed figures.
                                double totalReadMb = totalRead / 1048576.0;
                                double totalLengthMb = totalLength.Value / 1048576.0;
                                progress.Report(new LauncherProgress(
                                    string.Format("파일 다운로드 중... {0:F1}MB / {1:F1}MB", totalReadMb, totalLengthMb),
                                    percent));
                            }
                            else
                            {
                                percent = 25;
                                progress.Report(new LauncherProgress("파일 다운로드 중...", percent));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Launch used when no update has been applied; it forwards unchanged to LaunchApp, so
        /// fallback launches and normal launches behave the same.
        /// </summary>
        private LaunchResult LaunchCurrent(
            string appExeName,
            string status,
            string version,
            string notes,
            bool runAsAdmin)
        {
            return LaunchApp(appExeName, status, version, notes, runAsAdmin);
        }

        /// <summary>
        /// Returns Ok as soon as the process has been started; it does not wait for or watch the
        /// child process.
        /// </summary>
        private LaunchResult LaunchApp(
            string appExeName,
            string status,
            string version,
            string notes,
            bool runAsAdmin)
        {
            string appPath = Path.Combine(_baseDir, appExeName);
            if (!File.Exists(appPath))
            {
                return LaunchResult.Fail("실행 파일이 없습니다: " + appPath, version, notes);
            }

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(appPath);
                psi.WorkingDirectory = _baseDir;
                // Shell execute is required for the runas verb to request elevation; any start
                // failure, including a declined elevation prompt, becomes a Fail result.
                psi.UseShellExecute = true;
                if (runAsAdmin)
                {
                    psi.Verb = "runas";
                }
                Process.Start(psi);
                return LaunchResult.Ok(status, version, notes);
            }
            catch (Exception ex)
            {
                return LaunchResult.Fail("실행 실패: " + ex.Message, version, notes);
            }
        }

        /// <summary>
        /// Restores the target only from this run's backup path; when no file exists there, the
        /// target is left as it is. Errors are swallowed so the caller's return value is unchanged.
        /// </summary>
        private static void TryRollbackSingleExe(string targetExePath, string backupExePath)
        {
            try
            {
                if (!File.Exists(backupExePath))
                {
                    return;
                }

                string targetDir = Path.GetDirectoryName(targetExePath);
                if (!string.IsNullOrWhiteSpace(targetDir) && !Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                File.Copy(backupExePath, targetExePath, true);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Stops every process with the given name, without extension, in this session only, so
        /// instances in other sessions on the machine are untouched. Each kill waits up to 5
        /// seconds for exit before the next one. Errors such as denied access or a process that
        /// already exited are ignored, and every Process object is disposed.
        /// </summary>
        private static void KillProcessesInCurrentSession(string processName)
        {
            int currentSessionId = Process.GetCurrentProcess().SessionId;
            Process[] procs = Process.GetProcessesByName(processName);
            for (int i = 0; i < procs.Length; i++)
            {
                Process proc = procs[i];
                if (proc == null)
                {
                    continue;
                }
                try
                {
                    if (proc.SessionId != currentSessionId)
                    {
                        continue;
                    }
                    proc.Kill();
                    proc.WaitForExit(5000);
                }
                catch
                {
                    // ignore
                }
                finally
                {
                    proc.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns 64 lower-case hex characters; it throws if the file cannot be opened, which
        /// inside TryUpdateExeAsync leads to a rollback.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Used only for the pre-update check, where a missing or locked file should mean "update"
        /// rather than an error.
        /// </summary>
        private static string ComputeSha256OrEmpty(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return string.Empty;
                }
                return ComputeSha256(filePath);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void TryDeleteDirectory(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Returns false with model left null for a missing file, a read error or a failed parse,
        /// and never throws.
        /// </summary>
        private static bool TryLoadJson<T>(string filePath, out T model) where T : class
        {
            model = null;
            try
            {
                if (!File.Exists(filePath))
                {
                    return false;
                }

                string json = File.ReadAllText(filePath, Encoding.UTF8);
                return TryDeserializeJson(json, out model);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when the JSON is malformed or deserializes to null, so a true result
        /// always comes with a non-null model.
        /// </summary>
        private static bool TryDeserializeJson<T>(string json, out T model) where T : class
        {
            model = null;
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json ?? string.Empty)))
                {
                    model = serializer.ReadObject(ms) as T;
                    return model != null;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
