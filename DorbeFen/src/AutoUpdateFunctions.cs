/*
 * Checks a release manifest for a newer version of the extension, downloads and verifies its VSIX,
 * and hands installation to a PowerShell script that waits until no Visual Studio process is left.
 * Periodic and manual checks share flags on AutoUpdate (IsCheckRunning, IsManualCheckRequested,
 * OfferedVersion, LastCheckError) and touch them on the UI thread, while network work runs on the
 * thread pool. The user answers through info bar actions: "Update" downloads and checks the
 * SHA-256, then offers to close every instance now or to install on exit. "Close all" writes a
 * fresh GUID into a shared request file, and each instance that listens records its open solution
 * in the reopen file and exits, so the script can reopen those solutions after the installer
 * finishes.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CSharpLogger;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using static CSharpLogger.LoggerFunctions;

namespace DorbeFen
{
    public static class AutoUpdateFunctions
    {
        private const string Repository = "calsalia/DorbeFen";
        private const string ManifestUrl = "https://updates.example/DorbeFen/DorbeFen.json";
        private const string VsixFileName = "DorbeFen.vsix";
        /// <summary>
        /// The first check waits 30 seconds, and each later one starts 5 minutes after the previous
        /// check has finished, not on a fixed clock.
        /// </summary>
        private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The request, reopen and script files all sit in one temp subdirectory, so every instance
        /// that resolves the same temp directory shares them.
        /// </summary>
        private static string UpdateDirectory => PathFunctions.AppendPath(Directories.GetTempDirectory(), "DorbeFenUpdate");
        private static string ReopenFile => PathFunctions.AppendPath(UpdateDirectory, "reopen.txt");
        private static string CloseAllRequestFile => PathFunctions.AppendPath(UpdateDirectory, "close-all-request.txt");
        private static string InstallScriptFile => PathFunctions.AppendPath(UpdateDirectory, "InstallUpdate.ps1");

        /// <summary>
        /// The named mutex with WaitOne(0) lets only the first of several started scripts continue,
        /// for example when "install on exit" was chosen in two instances. The script polls each
        /// second until no devenv process remains, runs the installer quietly and waits for it, and
        /// shows a message box pointing to the log on a nonzero exit code. It then reads the unique
        /// lines of the reopen file, deletes it, and starts devenv once per line; an empty line
        /// starts devenv without a solution. The doubled quotes become single quotes in the script
        /// text and wrap paths that contain spaces.
        /// </summary>
        private const string InstallScript = @"param([string]$Installer, [string]$Vsix, [string]$Devenv, [string]$ReopenFile)
$mutex = New-Object System.Threading.Mutex($false, 'Local\DorbeFenUpdate')
if (-not $mutex.WaitOne(0)) { exit }
while (Get-Process -Name devenv -ErrorAction SilentlyContinue) { Start-Sleep -Seconds 1 }
$install = Start-Process -FilePath $Installer -ArgumentList '/quiet', '/shutdownprocesses', '/logFile:DorbeFenUpdate.log', ('""' + $Vsix + '""') -Wait -PassThru
if ($install.ExitCode -ne 0) {
    Add-Type -AssemblyName PresentationFramework
    [System.Windows.MessageBox]::Show(""CalsaLia update failed with exit code $($install.ExitCode).`nSee $env:TEMP\DorbeFenUpdate.log"", 'CalsaLia') | Out-Null
}
if ($ReopenFile -and (Test-Path -LiteralPath $ReopenFile)) {
    $solutions = @(Get-Content -LiteralPath $ReopenFile | Select-Object -Unique)
    Remove-Item -LiteralPath $ReopenFile
    foreach ($solution in $solutions) {
        if ($solution) { Start-Process -FilePath $Devenv -ArgumentList ('""' + $solution + '""') }
        else { Start-Process -FilePath $Devenv }
    }
}";
        /// <summary>
        /// The UI thread is needed only for the shell query; experimental instances never start the
        /// loop. Failed checks don't end the loop, since CheckForUpdateAsync handles their
        /// exceptions; only cancellation of the token ends it, silently.
        /// </summary>
        public static async Task CheckForUpdatesPeriodicallyAsync(CancellationToken cancellationToken)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            if (IsExperimentalInstance()) { return; }
            await TaskScheduler.Default;
            try
            {
                await Task.Delay(FirstCheckDelay, cancellationToken);
                while (true)
                {
                    await CheckForUpdateAsync(cancellationToken);
                    await Task.Delay(CheckInterval, cancellationToken);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Manual entry point: runs the check fire-and-forget with isManual set, so its outcome is
        /// always reported in the info bar.
        /// </summary>
        public static void CheckForUpdates(CancellationToken cancellationToken)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(() =>
                    CheckForUpdateAsync(cancellationToken, true))
                .FileAndForget("CalsaLia/CheckForUpdates");
        }

        private static async Task CheckForUpdateAsync(CancellationToken cancellationToken, bool isManual = false)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // The flag is OR-ed in before the running check is tested, so a manual request made
            // while a periodic check is running makes that check report its result in the bar; the
            // finally block clears it again.
            AutoUpdate.IsManualCheckRequested = AutoUpdate.IsManualCheckRequested || isManual;
            if (AutoUpdate.IsCheckRunning)
            {
                if (isManual) { AutoUpdate.ShowBar("Checking for CalsaLia updates..."); }
                return;
            }
            // The test and the set both run on the UI thread, so two callers cannot both pass the
            // IsCheckRunning test.
            AutoUpdate.IsCheckRunning = true;
            try
            {
                Exception error = null;
                try
                {
                    if (IsExperimentalInstance())
                    {
                        if (AutoUpdate.IsManualCheckRequested)
                        {
                            AutoUpdate.ShowBar("CalsaLia updates are disabled in experimental Visual Studio instances. This instance uses your locally built extension.");
                        }
                        return;
                    }
                    if (AutoUpdate.IsManualCheckRequested) { AutoUpdate.ShowBar("Checking for CalsaLia updates..."); }
                    // The manifest file and the download are read off the UI thread. The switch
                    // after the download goes back before touching AutoUpdate state.
                    await TaskScheduler.Default;
                    var installed = GetInstalledExtensionVersion();
                    var latest = await GetLatestReleaseAsync(cancellationToken);
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
                    // A successful check clears the remembered error, so a later failure with the
                    // same message is logged again.
                    AutoUpdate.LastCheckError = null;
                    // Example: installed 1.2, already offered 1.3, latest 1.3: an automatic check
                    // stays silent, a manual one offers again; latest 1.4 is offered either way.
                    if (latest.ShouldOfferUpdate(installed, AutoUpdate.OfferedVersion, AutoUpdate.IsManualCheckRequested))
                    {
                        latest.OfferUpdate(installed);
                    }
                    else if (AutoUpdate.IsManualCheckRequested)
                    {
                        AutoUpdate.ShowBar($"CalsaLia is up to date. You have v{installed} (latest release: {latest.Tag}).");
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
                catch (Exception exception)
                {
                    error = exception;
                }
                if (error != null)
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
                    // A message equal to the last logged one is not logged again, so a lasting
                    // failure isn't repeated every 5 minutes.
                    if (error.Message != AutoUpdate.LastCheckError)
                    {
                        AutoUpdate.LastCheckError = error.Message;
                        LoggerFunctions.LogError("Failed to check for a CalsaLia update.", error);
                    }
                    if (AutoUpdate.IsManualCheckRequested)
                    {
                        AutoUpdate.ShowBar(
                            $"Failed to check for a CalsaLia update: {error.Message}",
                            new InfoBarAction("Retry", _ => CheckForUpdates(cancellationToken)));
                    }
                }
            }
            finally
            {
                // No token is passed here, so the flags are still reset after cancellation; a flag
                // left true would stop every later check at the IsCheckRunning test.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                AutoUpdate.IsCheckRunning = false;
                AutoUpdate.IsManualCheckRequested = false;
            }
        }

        /// <summary>
        /// The version comes from extension.vsixmanifest in the directory of this assembly, read as
        /// text and parsed by ParseManifestVersion.
        /// </summary>
        public static Version GetInstalledExtensionVersion()
        {
            var manifest = PathFunctions.AppendPath(
                Directories.GetDirectoryName(typeof(AutoUpdateFunctions).Assembly.Location),
                "extension.vsixmanifest");
            return ParseManifestVersion(Files.ReadAllTextOrEmpty(Files.VerifyFileExists(manifest)));
        }

        /// <summary>
        /// The registry root of an experimental instance ends in "Exp"; the comparison ignores
        /// case.
        /// </summary>
        public static bool IsExperimentalInstance()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsExperimentalInstance));
            var shell = VisualStudio.GetGlobalService<IVsShell>(typeof(SVsShell));
            ErrorHandler.ThrowOnFailure(shell.GetProperty((int)__VSSPROPID.VSSPROPID_VirtualRegistryRoot, out var shellMode));
            return ((string)shellMode).EndsWith("Exp", StringComparison.OrdinalIgnoreCase);
        }

        public static async Task<ExtensionRelease> GetLatestReleaseAsync(CancellationToken cancellationToken)
        {
            var json = await ManifestUrl.DownloadStringAsync(cancellationToken);
            return json.ParseRelease();
        }

        /// <summary>
        /// The tag is built from the parsed Version, so "1.2.3" in the manifest becomes tag
        /// "v1.2.3"; the commit id becomes a link to that commit's history, used by the "Changes"
        /// action.
        /// </summary>
        public static ExtensionRelease ParseRelease(this string manifestJson)
        {
            var release = manifestJson.ParseJsonNode();
            var version = Version.Parse(release.GetNodeValue<string>("version"));
            var tag = $"v{version}";
            var commit = release.GetNodeValue<string>("commit");
            return new ExtensionRelease(
                tag,
                version,
                $"https://github.com/{Repository}/commits/{commit}",
                release.GetNodeValue<string>("url"),
                release.GetNodeValue<string>("hash"));
        }

        public static Version ParseManifestVersion(this string manifest)
        {
            // Takes the Version attribute of the first Identity element, which must be
            // double-quoted and preceded by whitespace: <Identity Id="x" Version="1.4.0" /> gives
            // 1.4.0.
            var match = System.Text.RegularExpressions.Regex.Match(manifest, @"<Identity[^>]*\sVersion=""([^""]+)""");
            if (!match.Success) { throw new InvalidOperationException("The extension manifest has no Identity Version."); }
            return Version.Parse(match.Groups[1].Value);
        }

        public static bool ShouldOfferUpdate(this ExtensionRelease release, Version installedVersion, Version offeredVersion, bool isManual)
        {
            // A release is offered only when newer than the installed version; automatic checks
            // also skip a version already offered, while manual checks ignore that.
            return release.Version > installedVersion && (isManual || offeredVersion == null || release.Version > offeredVersion);
        }

        private static void OfferUpdate(this ExtensionRelease release, Version installedVersion)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OfferUpdate));
            // The version is recorded before the bar is shown, so later automatic checks don't
            // show the same offer again.
            AutoUpdate.OfferedVersion = release.Version;
            LoggerFunctions.Log($"Offering a CalsaLia update. installed={installedVersion}, release={release.Tag}");
            AutoUpdate.ShowBar(
                $"CalsaLia {release.Tag} is available, you have v{installedVersion}.",
                new InfoBarAction("Update", _ => release.DownloadAndOfferInstall()),
                new InfoBarAction("Changes", _ => Processes.OpenUrl(release.Url), true));
        }

        /// <summary>
        /// The download uses CancellationToken.None and is not bound to the check's token. On
        /// failure, "Retry" runs a manual check, which offers the release again despite
        /// OfferedVersion.
        /// </summary>
        private static void DownloadAndOfferInstall(this ExtensionRelease release)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                AutoUpdate.ShowBar($"Downloading CalsaLia {release.Tag}...");
                try
                {
                    var vsix = await release.DownloadVsixAsync(CancellationToken.None);
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    release.OfferInstall(vsix);
                }
                catch (Exception exception)
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    LoggerFunctions.LogError($"Failed to download CalsaLia {release.Tag}.", exception);
                    AutoUpdate.ShowBar(
                        $"Failed to download CalsaLia {release.Tag}: {exception.Message}",
                        new InfoBarAction("Retry", _ => CheckForUpdates(CancellationToken.None)));
                }
            }).FileAndForget("CalsaLia/DownloadUpdate");
        }

        private static async Task<string> DownloadVsixAsync(this ExtensionRelease release, CancellationToken cancellationToken)
        {
            var bytes = await release.VsixUrl.DownloadBytesAsync(cancellationToken);
            // The hex digest is compared without regard to case; on mismatch nothing is written
            // and the error surfaces in DownloadAndOfferInstall's bar.
            if (!bytes.ToSha256Hex().EqualsIgnoreCase(release.VsixSha256))
            {
                throw new InvalidOperationException($"The downloaded {VsixFileName} doesn't match the SHA-256 of the release manifest.");
            }
            // Each tag gets its own subdirectory; the path returned by the write is what the
            // install actions receive.
            return bytes.WriteAllBytesToFile(PathFunctions.AppendPath(PathFunctions.AppendPath(UpdateDirectory, release.Tag), VsixFileName));
        }

        private static void OfferInstall(this ExtensionRelease release, string vsix)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OfferInstall));
            // The count includes this instance.
            var runningInstances = Processes.CountRunningProcesses("devenv");
            AutoUpdate.ShowBar(
                $"CalsaLia {release.Tag} is downloaded. Installing it needs every Visual Studio window closed ({runningInstances} running).",
                new InfoBarAction("Close all and install", _ => vsix.CloseAllAndInstall()),
                new InfoBarAction("Install when I close Visual Studio", _ => vsix.InstallOnExit(), true));
        }

        private static void CloseAllAndInstall(this string vsix)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CloseAllAndInstall));
            LoggerFunctions.Log($"Closing all Visual Studio instances to install {vsix.Quoted()}");
            // A stale reopen file is deleted first, so only solutions of instances closing for
            // this request are reopened.
            Files.DeleteFileIfExists(ReopenFile);
            // The script starts before the request is written; it keeps polling until every devenv
            // process has exited.
            vsix.StartInstallScript(reopenSolutions: true);
            AutoUpdate.CloseBar();
            // A new GUID makes every request differ from the last one handled, so listeners treat
            // it as new. An instance that listens to this file, including this one, closes through
            // HandleCloseAllRequestChanged.
            Files.WriteAllTextToFile(Guid.NewGuid().ToString(), CloseAllRequestFile);
        }

        private static void InstallOnExit(this string vsix)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(InstallOnExit));
            // No reopen file is passed, so the script installs once the last instance is closed
            // and then starts nothing.
            vsix.StartInstallScript(reopenSolutions: false);
            AutoUpdate.ShowBar("The CalsaLia update will be installed when every Visual Studio window is closed.");
        }

        private static void StartInstallScript(this string vsix, bool reopenSolutions)
        {
            var devenv = Processes.GetCurrentProcessFile();
            // VSIXInstaller.exe is looked up in the directory of the running devenv executable.
            var installer = Files.VerifyFileExists(PathFunctions.AppendPath(Directories.GetDirectoryName(devenv), "VSIXInstaller.exe"));
            // The script is rewritten on every start, so the file on disk matches the text in this
            // class.
            Files.WriteAllTextToFile(InstallScript, InstallScriptFile);
            // The bypass policy lets PowerShell run the script file regardless of the machine's
            // execution policy, and the window stays hidden.
            var arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + InstallScriptFile.Quoted()
                          + " -Installer " + installer.Quoted()
                          + " -Vsix " + vsix.Quoted()
                          + " -Devenv " + devenv.Quoted()
                          + (reopenSolutions ? " -ReopenFile " + ReopenFile.Quoted() : "");
            LoggerFunctions.Log($"Starting the CalsaLia install script. arguments={arguments}");
            Processes.StartHiddenProcess("powershell.exe", arguments);
        }

        public static void ListenForCloseAllRequests()
        {
            // The directory is created so the watched file's folder exists before the watcher is
            // set up.
            Directories.CreateParentDirectoryIfAbsent(CloseAllRequestFile);
            // The content already present is marked as handled, so a request written before this
            // instance started doesn't close it.
            AutoUpdate.HandledCloseAllRequest = Files.ReadAllTextOrEmpty(CloseAllRequestFile);
            AutoUpdate.CloseAllRequestWatcher = new FileWatcher(CloseAllRequestFile);
            AutoUpdate.CloseAllRequestWatcher.Changed += (_, _) => HandleCloseAllRequestChanged();
        }

        private static void HandleCloseAllRequestChanged()
        {
            // Unreadable or blank content is ignored, since a change event can arrive while the
            // file is being written.
            if (!Files.TryReadAllText(CloseAllRequestFile, Encoding.UTF8, out var request) || request.IsNullOrWhiteSpace())
            {
                return;
            }
            // Exchange stores the new request and returns the previous one atomically; when both
            // are equal the request was already handled, so repeated change events for one write
            // close the instance only once.
            if (Interlocked.Exchange(ref AutoUpdate.HandledCloseAllRequest, request) == request) { return; }
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                CloseForUpdate();
            }).FileAndForget("CalsaLia/CloseForUpdate");
        }

        /// <summary>
        /// Records the open solution for reopening, then exits Visual Studio through the File.Exit
        /// command.
        /// </summary>
        private static void CloseForUpdate()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CloseForUpdate));
            LoggerFunctions.Log("Closing Visual Studio to install the CalsaLia update");
            var dte = (DTE)Package.GetGlobalService(typeof(DTE));
            try
            {
                // With no solution open, FullName is empty and an empty line is recorded, which
                // the script turns into a plain devenv start. Experimental instances aren't
                // recorded.
                if (!IsExperimentalInstance()) { dte.Solution.FullName.AppendToReopenFile(); }
                VisualStudio.ExecuteCommand("File.Exit", dte);
            }
            catch (Exception exception)
            {
                LoggerFunctions.LogError("Failed to close Visual Studio for the CalsaLia update.", exception);
            }
        }

        private static void AppendToReopenFile(this string solution)
        {
            // Several instances may append at the same moment, so an IOException is retried after
            // 50 ms up to nine times; the tenth failure propagates to CloseForUpdate's catch,
            // which logs it, and File.Exit is then not run for that instance.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    Files.AppendLineToFile(solution, ReopenFile);
                    return;
                }
                catch (IOException) when (attempt < 10)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
        }
    }
}
