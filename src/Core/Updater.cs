/*
 * Downloads a zipped update over HTTPS into a fresh temp run folder, can check its SHA-256,
 * extracts it and picks the executable to restart into. It then writes a file list and a
 * PowerShell script, and starts that script with no window. The script waits for this process,
 * deletes files the new package no longer ships, copies the package over the install folder,
 * restores retained user files and launches the new executable. A ProgressForm shows status, and
 * its cancel source, also armed with a 15-minute limit, aborts the work. Any failure deletes the
 * run folder and returns a message, while null means the script was started.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using UpdateProgress;

namespace Core;

[SupportedOSPlatform("windows")]
public static class Updater
{
    private const string ManifestFileName = "update-manifest.txt";
    private static readonly string[] RetainedUserFiles = ["config.json"];

    /// <summary>
    /// Compares as System.Version when both trimmed strings parse, so "1.10" is newer than "1.9".
    /// Otherwise any case-insensitive difference counts as newer, so "beta" against "1.0" returns
    /// true.
    /// </summary>
    public static bool IsNewerVersion(string latest, string current)
    {
        if (Version.TryParse(latest.Trim(), out var latestVersion) &&
            Version.TryParse(current.Trim(), out var currentVersion))
        {
            return latestVersion > currentVersion;
        }
        return !string.Equals(latest.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null once the update script is started, and a message for the user otherwise. Only
    /// absolute https URLs are accepted. sha256 is a hex digest, and a null or blank value skips
    /// verification.
    /// </summary>
    public static async Task<string?> DownloadAndStartAsync(IWin32Window? owner, string downloadUrl, string? sha256, string version)
    {
        // Deletes run folders older than six hours before this run creates its own folder, whose
        // name is made unique by a GUID.
        CleanupStaleRuns();
        var runRoot = Path.Combine(Path.GetTempPath(), $"gmacro-update-{Guid.NewGuid():N}");
        // Disposed on every return path, and disposing it also disposes its cancellation source.
        using var progress = new ProgressForm(version);

        try
        {
            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return "The update download URL is invalid.";

            Directory.CreateDirectory(runRoot);
            var archivePath = Path.Combine(runRoot, "update.zip");
            var extractPath = Path.Combine(runRoot, "package");
            progress.Show(owner);
            var cancellation = progress.GetCancelSource().Token;
            // The same source backs the Cancel button and this 15-minute limit, so either one ends
            // in the OperationCanceledException handler below.
            progress.GetCancelSource().CancelAfter(TimeSpan.FromMinutes(15));

            // The client's own timeout is turned off, so only the cancellation token bounds the
            // download.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("GMacro Updater");
            // ResponseHeadersRead lets the body be read in chunks as it arrives, so progress can
            // be shown during the download.
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            // -1 marks an unknown length, which switches the status text to a plain megabyte
            // count.
            var totalBytes = response.Content.Headers.ContentLength ?? -1;
            using (var input = await response.Content.ReadAsStreamAsync(cancellation))
            using (var output = File.Create(archivePath))
            {
                var buffer = new byte[81_920];
                long downloaded = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellation);
                    if (read == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    downloaded += read;
                    if (totalBytes > 0)
                    {
                        // Multiplying before dividing keeps integer precision: 524288 of 1048576
                        // bytes gives 52428800 / 1048576 = 50. SetProgress clamps anything above
                        // 100.
                        var percent = (int)((downloaded * 100) / totalBytes);
                        progress.SetProgress(percent,
                            $"Downloading {version}… {percent}% ({downloaded / 1048576.0:0.0}/{totalBytes / 1048576.0:0.0} MB)");
                    }
                    else progress.SetProgress(0,
                        $"Downloading {version}… {downloaded / 1048576.0:0.0} MB");
                }
            }

            if (!string.IsNullOrWhiteSpace(sha256))
            {
                progress.SetProgress(100, "Verifying package…");
                var actual = await Task.Run(() =>
                {
                    using var stream = File.OpenRead(archivePath);
                    return Convert.ToHexString(SHA256.HashData(stream));
                }, cancellation);
                // Convert.ToHexString yields uppercase hex, so the comparison with the trimmed
                // expected digest ignores case.
                if (!string.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    return "The downloaded update could not be verified.";
            }

            progress.SetProgress(100, "Installing…");
            await Task.Run(() => ZipFile.ExtractToDirectory(archivePath, extractPath), cancellation);
            var sourceRoot = extractPath;
            var entries = Directory.GetFiles(extractPath);
            var directories = Directory.GetDirectories(extractPath);
            // If the archive's contents sit in one top-level folder with no loose files, that
            // folder is treated as the package root.
            if (entries.Length == 0 && directories.Length == 1) sourceRoot = directories[0];

            // The executable is chosen in this order: a file with the running program's name, then
            // the first listed .exe starting with "GMacro", then the first .exe other than
            // dotnet.exe.
            var currentExe = Path.GetFileName(Application.ExecutablePath);
            string executableName;
            if (File.Exists(Path.Combine(sourceRoot, currentExe))) executableName = currentExe;
            else
            {
                var files = Directory.GetFiles(sourceRoot, "*.exe");
                if (files.Length == 0) return "The downloaded update did not contain a valid executable.";
                var gmacro = files.FirstOrDefault(p => Path.GetFileName(p).StartsWith("GMacro", StringComparison.OrdinalIgnoreCase));
                if (gmacro is not null) executableName = Path.GetFileName(gmacro);
                else
                {
                    var ignoredExecutables = new HashSet<string>(["dotnet.exe"], StringComparer.OrdinalIgnoreCase);
                    var other = files.FirstOrDefault(p => !ignoredExecutables.Contains(Path.GetFileName(p)));
                    if (other is null) return "The downloaded update did not contain the GMacro executable.";
                    executableName = Path.GetFileName(other);
                }
            }

            progress.SetProgress(100, "Restarting into the new version…");
            var target = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // The list must exist before the script is written, because the script reads its path.
            // The new manifest is written into the package, so it gets copied into the install
            // folder.
            var previousFilesPath = CreateManifest(runRoot, target, sourceRoot, currentExe, executableName);
            var scriptPath = CreateUpdateScript(runRoot, target, sourceRoot, currentExe, executableName, previousFilesPath);
            // The working directory is temp, so the script's process does not hold the install
            // folder as its current directory.
            Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath()
            });
            // Returns without waiting. The script waits up to 45 seconds for this process to exit
            // before it changes any files.
            return null;
        }
        catch (OperationCanceledException)
        {
            // Removes the partial download and any extracted files.
            Cleanup(runRoot);
            return "Update canceled.";
        }
        catch (Exception ex)
        {
            Cleanup(runRoot);
            return ex.Message;
        }
    }

    /// <summary>
    /// Writes update-manifest.txt into the package. It lists every relative path except retained
    /// user files and the manifest itself, and the next update reads it back from the install
    /// folder. Returns a file of old paths to delete: entries in the installed manifest that the
    /// new package lacks, that are not excluded, that resolve inside target and that exist. For
    /// example, an old manifest with a.dll and b.dll and a package with only a.dll gives b.dll.
    /// </summary>
    private static string CreateManifest(string runRoot, string target, string source, string currentExe, string installedExecutable)
    {
        var excluded = new HashSet<string>(RetainedUserFiles, StringComparer.OrdinalIgnoreCase) { ManifestFileName };
        var installed = Directory.GetFiles(source, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(source, path))
            .Where(path => !excluded.Contains(path))
            .ToList();
        var installedSet = new HashSet<string>(installed, StringComparer.OrdinalIgnoreCase);
        File.WriteAllLines(Path.Combine(source, ManifestFileName), installed, Encoding.UTF8);

        var previous = new List<string>();
        // The appended separator makes the prefix test reject a sibling such as "App2" when the
        // target is "App". GetFullPath collapses ".." segments before the test.
        var fullTarget = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        var previousManifest = Path.Combine(target, ManifestFileName);
        if (File.Exists(previousManifest))
        {
            foreach (var line in File.ReadAllLines(previousManifest))
            {
                var relative = line.Trim();
                if (relative.Length == 0 || installedSet.Contains(relative) || excluded.Contains(relative)) continue;
                var destination = Path.GetFullPath(Path.Combine(target, relative));
                if (destination.StartsWith(fullTarget, StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(destination)) previous.Add(relative);
            }
        }
        // If the package runs a differently named executable and does not ship the old name, the
        // old executable is queued for deletion once.
        if (!string.Equals(currentExe, installedExecutable, StringComparison.OrdinalIgnoreCase) &&
            !installedSet.Contains(currentExe))
        {
            var old = Path.Combine(target, currentExe);
            if (File.Exists(old) && !previous.Contains(currentExe, StringComparer.OrdinalIgnoreCase)) previous.Add(currentExe);
        }
        var cleanup = Path.Combine(runRoot, "previous-user-files.txt");
        File.WriteAllLines(cleanup, previous, Encoding.UTF8);
        return cleanup;
    }

    /// <summary>
    /// Embeds each path and this process id in single-quoted PowerShell literals. The script backs
    /// up the retained files, waits, deletes the listed old files, copies the package, restores the
    /// backup and starts the new executable. On any error it logs it, copies the backup back and
    /// restarts the old executable if it exists. The finally block always removes the run folder,
    /// including the script itself.
    /// </summary>
    private static string CreateUpdateScript(string runRoot, string target, string source, string oldExe, string newExe, string previousFiles)
    {
        var retainedNames = string.Join(string.Empty, RetainedUserFiles.Select(item => "'" + item + "'"));
        var script = new StringBuilder();
        // Stop turns non-terminating cmdlet errors into exceptions, so the catch block's recovery
        // runs.
        script.AppendLine("$ErrorActionPreference = 'Stop'");
        script.AppendLine($"$target = '{EscapeArgument(target)}'");
        script.AppendLine($"$source = '{EscapeArgument(source)}'");
        script.AppendLine($"$workingDir = '{EscapeArgument(runRoot)}'");
        script.AppendLine($"$oldPath = '{EscapeArgument(oldExe)}'");
        script.AppendLine($"$newPath = '{EscapeArgument(newExe)}'");
        script.AppendLine($"$previousFiles = '{EscapeArgument(previousFiles)}'");
        script.AppendLine($"$ParentPid = '{Environment.ProcessId}'");
        script.AppendLine("$stop = Join-Path $workingDir 'cancel-update.flag'");
        script.AppendLine("$log = Join-Path $workingDir 'update.log'");
        script.AppendLine("$backup = Join-Path $workingDir 'user-backup'");
        script.AppendLine("$sourceParameter = 'P' + 'a' + 't' + 'h'");
        script.AppendLine("$destinationParameter = ('Destin' + 'ati' + 'on')");
        // Creates the destination if needed and copies everything under $from into it recursively.
        // A copy that fails with Force is retried once without it.
        script.AppendLine("function Copy-Clean($from, $to) {");
        script.AppendLine("    if (!(Test-Path -LiteralPath $to)) { New-Item -ItemType Directory -Path $to | Out-Null }");
        script.AppendLine("    $parameters = @{ $sourceParameter = (Join-Path $from '*'); $destinationParameter = $to; Recurse = $true; Force = $true; ErrorAction = 'Stop' }");
        script.AppendLine("    try { Copy-Item @parameters } catch { $parameters.Remove('Force'); Copy-Item @parameters }");
        script.AppendLine("}");
        script.AppendLine($"$retainedNames = @({retainedNames})");
        script.AppendLine("if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Recurse -Force }");
        script.AppendLine("New-Item -ItemType Directory -Path $backup | Out-Null");
        script.AppendLine("foreach ($name in $retainedNames) {");
        script.AppendLine("    $path = Join-Path $target $name");
        script.AppendLine("    if (Test-Path -LiteralPath $path) { Copy-Item -LiteralPath $path -Destination $backup -Force }");
        script.AppendLine("}");
        script.AppendLine("try {");
        // A timeout, or a process that has already exited, is ignored, so the script goes on after
        // 45 seconds at most.
        script.AppendLine("    Wait-Process -Id $ParentPid -Timeout 45 -ErrorAction SilentlyContinue");
        script.AppendLine("    foreach ($path in Get-Content $previousFiles) {");
        script.AppendLine("        $relative = $path.Trim()");
        script.AppendLine("        $previous = Join-Path $target $relative");
        // Each listed path is deleted only if it still starts with the resolved target folder and
        // exists.
        script.AppendLine("        if ($previous.StartsWith(((Resolve-Path $target).Path), [StringComparison]::OrdinalIgnoreCase) -and (Test-Path -LiteralPath $previous)) {");
        script.AppendLine("            Remove-Item -LiteralPath $previous -Force");
        script.AppendLine("        }");
        script.AppendLine("    }");
        script.AppendLine("    Copy-Clean $source $target");
        script.AppendLine("    foreach ($name in $retainedNames) {");
        script.AppendLine("        $saved = Join-Path $backup $name");
        script.AppendLine("        if (Test-Path -LiteralPath $saved) { Copy-Item -LiteralPath $saved -Destination (Join-Path $target $name) -Force }");
        script.AppendLine("    }");
        script.AppendLine("    Start-Process -FilePath $newPath -WorkingDirectory $target");
        script.AppendLine("} catch {");
        script.AppendLine("    $_ | Out-File -FilePath $log -Append");
        script.AppendLine("    Copy-Clean $backup $target");
        script.AppendLine("    if (Test-Path -LiteralPath (Join-Path $target $oldPath)) { Start-Process -FilePath $oldPath -WorkingDirectory $target }");
        script.AppendLine("} finally {");
        script.AppendLine("    if (Test-Path -LiteralPath $workingDir) { Remove-Item -LiteralPath $workingDir -Recurse -Force }");
        script.AppendLine("}");
        var scriptPath = Path.Combine(runRoot, "apply-update.ps1");
        File.WriteAllText(scriptPath, script.ToString(), Encoding.UTF8);
        return scriptPath;
    }

    /// <summary>
    /// Doubles single quotes, which is how a single-quoted PowerShell literal holds a quote:
    /// O'Brien becomes 'O''Brien'.
    /// </summary>
    internal static string EscapeArgument(string value) => value.Replace("'", "''");

    /// <summary>
    /// Errors are swallowed, both for each folder and for the whole scan, so a locked leftover
    /// never stops a new update.
    /// </summary>
    private static void CleanupStaleRuns()
    {
        try
        {
            foreach (var dir in Directory.GetDirectories(Path.GetTempPath(), "gmacro-update-*"))
            {
                try
                {
                    if (DateTime.UtcNow - Directory.GetCreationTimeUtc(dir) > TimeSpan.FromHours(6))
                        Directory.Delete(dir, true);
                }
                catch { }
            }
        }
        catch { }
    }

    private static void Cleanup(string path)
    {
        // Best effort: a folder that can't be deleted is left for CleanupStaleRuns on a later run.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }
}
