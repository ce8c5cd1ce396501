/*
 * Starts a detached Windows PowerShell helper that checks a staged installer and then coordinates
 * with the running app through four named events before it installs. StartAsync validates the
 * paths and identifiers and serializes them into a JSON payload. It embeds that payload and a
 * gzip-compressed script in an encoded command, then polls until the helper has created its events
 * and signalled Ready. It returns a Handoff that owns the Commit, Armed and Abort handles: the
 * caller commits when it is about to exit, and disposing without a commit aborts. After Commit,
 * the helper waits for this process to exit before running setup silently and relaunching the app.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace CalroTor.Windows.Platform;

/// <summary>
/// Installs only an already-downloaded file whose SHA256 has been checked. The helper starts
/// detached so the installer survives app shutdown and, after the approved installer has
/// exited, restarts the updated app or reports the failure.
/// </summary>
internal static class WindowsUpdateInstaller
{
	/// <summary>
	/// The staged path must end in this file name; the helper script checks the same literal, so
	/// changing one requires changing the other.
	/// </summary>
	private const string StageFileName = "update.exe";
	/// <summary>
	/// The base64 UTF-16 script from BuildBootstrap is appended right after -EncodedCommand as its
	/// argument, so that option must stay last.
	/// </summary>
	private const string PowerShellOptions = "-NoLogo -NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand ";
	/// <summary>
	/// Bounds how long StartAsync polls. Within this time the helper must start, compile its native
	/// class and hash the whole installer, because it sets Ready only after the hash matches.
	/// </summary>
	private static readonly TimeSpan ReadinessTimeout = TimeSpan.FromSeconds(12);

	/// <summary>
	/// Serialized as JSON using these exact member names, which the script reads as
	/// $p.installerPath, $p.sha256 and so on, so renaming a member breaks the script. processId and
	/// creationTime together let the helper confirm that the process it waits on is this app and
	/// not a reused id.
	/// </summary>
	private record struct HandoffPayload(
		string installerPath,
		string sha256,
		string installedExecutable,
		string installationId,
		string expectedVersion,
		bool english,
		bool protectedStage,
		string runtime,
		string eventBase,
		string userSid,
		string tempDirectory,
		int processId,
		long creationTime);

	/// <summary>
	/// Holds the event handles the helper waits on after Ready. Commit tells the helper to arm;
	/// Abort, or disposal without a successful commit, makes it exit without installing.
	/// </summary>
	internal sealed class Handoff : IDisposable
	{
		private EventWaitHandle? commit, armed, abort;
		/// <summary>
		/// committed becomes true only after the helper has acknowledged through Armed, so Dispose
		/// does not abort a helper that is already waiting for this process to exit.
		/// </summary>
		private bool committed, disposed;

		public Handoff(EventWaitHandle commit, EventWaitHandle armed, EventWaitHandle abort)
		{
			this.commit = commit;
			this.armed = armed;
			this.abort = abort;
		}

		public void Commit()
		{
			// Sets Commit, then gives the helper two seconds to answer with Armed. Without that
			// reply the helper may have passed its 120-second wait or failed, so this throws,
			// committed stays false, and Dispose will still send Abort.
			ObjectDisposedException.ThrowIf(disposed, this);
			if (!commit!.Set() || !armed!.WaitOne(TimeSpan.FromSeconds(2)))
				throw new InvalidOperationException();
			committed = true;
		}

		public void Abort()
		{
			// Abort still works after a commit: the armed helper exits without installing if Abort
			// arrives during its 60-second wait for the app to close.
			if (!disposed)
				abort?.Set();
		}

		public void Dispose()
		{
			if (disposed)
				return;
			// An uncommitted handoff always aborts on disposal, so a caller that fails before
			// Commit does not leave the helper waiting out its two minutes.
			if (!committed)
				Abort();
			disposed = true;
			// The helper keeps its own handles to these named events, so closing them here does
			// not remove the events from under it.
			abort!.Dispose();
			commit!.Dispose();
			armed!.Dispose();
		}
	}

	/// <summary>
	/// Validates the staged installer and the running executable, launches the helper, and returns
	/// once the helper reports Ready, which means the installer is locked and its hash matched.
	/// Throws InvalidOperationException if validation fails, or if the helper exits or times out
	/// before Ready.
	/// </summary>
	public static async Task<Handoff> StartAsync(string installerPath, string sha256,
		string installedExecutable, string installationId, string expectedVersion, bool english)
	{
		string path = Path.GetFullPath(installerPath), installed = Path.GetFullPath(installedExecutable);
		// root is two levels above the executable: C:\Apps\Foo\app\Foo.exe gives directory
		// C:\Apps\Foo\app and root C:\Apps\Foo. The script requires the middle directory to be
		// named app.
		string? directory = Path.GetDirectoryName(installed), root = directory is null ? null : Path.GetDirectoryName(directory);
		// Elevation decides both where the installer is staged and whether the helper runs setup
		// directly or through a runas prompt.
		bool elevated = CalroTor.Core.Connection.ConnectionManager.IsRunningElevated;
		// An elevated process stages under the install root, otherwise under the user's temp
		// directory; the script derives the same expected parent from protectedStage.
		string? expectedRoot = elevated ? root : Path.GetTempPath();
		string? stage = Path.GetDirectoryName(path);
		string? stageName = Path.GetFileName(stage), prefix = "CalroTor-WindowsUpdate-";
		if (expectedRoot is null || stageName is null || !stageName.StartsWith(prefix, StringComparison.Ordinal) ||
			!Guid.TryParseExact(stageName[prefix.Length..], "N", out _) ||
		    !string.Equals(path, Path.Combine(expectedRoot, stageName, StageFileName),
				StringComparison.OrdinalIgnoreCase) ||
		    !string.Equals(installed, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) ||
		    sha256.Length != 64 || !sha256.All(Uri.IsHexDigit) ||
		    !Regex.IsMatch(installationId, "\\A[A-Za-z0-9_-]{1,64}\\z", RegexOptions.CultureInvariant) ||
			!Regex.IsMatch(expectedVersion, "\\A[0-9A-Za-z.+-]{1,64}\\z", RegexOptions.CultureInvariant))
			throw new InvalidOperationException();

		// This process's id and start time identify it to the helper, which waits for it to exit
		// before it runs setup.
		using var parent = Process.GetCurrentProcess();
		using var identity = WindowsIdentity.GetCurrent();
		// The helper compares its own user SID with this value and exits if they differ.
		SecurityIdentifier userSid = identity.User ?? throw new InvalidOperationException();
		// Must equal the Architecture value the script reads from the installation's uninstall
		// registry entry, compared case-sensitively.
		string runtime = RuntimeInformation.OSArchitecture switch
		{
			Architecture.X64 => "win-x64",
			Architecture.Arm64 => "win-arm64",
			Architecture.X86 => "win-x86",
			_ => throw new PlatformNotSupportedException(),
		};
		// A new Guid per attempt keeps the event names unique, and Local\ scopes them to the
		// current session. The helper rejects any eventBase not of exactly this form.
		string eventBase = $@"Local\{installationId}.Update.{Guid.NewGuid():N}";
		var command = new HandoffPayload(path, sha256, installed, installationId, expectedVersion,
			english, elevated, runtime, eventBase, userSid.Value, Path.GetTempPath(), parent.Id,
			parent.StartTime.ToUniversalTime().ToFileTimeUtc());
		// Base64 contains no quote characters, so the JSON can sit inside a single-quoted
		// PowerShell string without escaping.
		string payload = Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(command));
		string encodedCommand = PowerShellOptions + BuildBootstrap(payload);
		string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
		// A relative system path could resolve somewhere else, and the length cap keeps the
		// command line under the Windows limit of 32,767 characters.
		if (!Path.IsPathFullyQualified(system) || encodedCommand.Length > 30_000)
			throw new InvalidOperationException();
		// Uses the fixed Windows PowerShell path under the system directory instead of a PATH
		// lookup.
		string executable = Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe");
		var psi = new ProcessStartInfo(executable, encodedCommand)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			WorkingDirectory = system, // avoid a non-existent detached-helper CWD
		};
		if (elevated)
		{ // Give the elevated helper a minimal, fixed environment.
			string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
			// Clearing removes every inherited variable, so the elevated helper sees only the
			// values set below.
			psi.Environment.Clear();
			psi.Environment["SystemRoot"] = windows;
			psi.Environment["WINDIR"] = windows;
			psi.Environment["PATH"] = system;
			psi.Environment["PSModulePath"] = Path.Combine(Path.GetDirectoryName(executable)!, "Modules");
			// While elevated, TEMP and TMP point at the stage directory; the script gives the
			// restarted app the caller's temp path from tempDirectory instead.
			psi.Environment["TEMP"] = stage!;
			psi.Environment["TMP"] = stage!;
			psi.Environment["USERPROFILE"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			psi.Environment["APPDATA"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			psi.Environment["LOCALAPPDATA"] = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		}
		// The timer starts before launch, so helper startup counts against ReadinessTimeout.
		var stopwatch = Stopwatch.StartNew();
		Process? helper = null;
		// These locals hold the handles until ownership passes to a Handoff; any still non-null
		// when the finally block runs are cleaned up there.
		EventWaitHandle? ready = null, commit = null, armed = null, abort = null;
		try
		{
			helper = Process.Start(psi) ?? throw new InvalidOperationException();
			while (stopwatch.Elapsed < ReadinessTimeout)
			{
				// Each name is retried on every poll until it exists, then kept through ??=; the
				// helper creates the events one after another, so they can appear between polls.
				abort ??= EventWaitHandle.TryOpenExisting(eventBase + ".Abort", out var waitAbort) ? waitAbort : null;
				commit ??= EventWaitHandle.TryOpenExisting(eventBase + ".Commit", out var waitCommit) ? waitCommit : null;
				armed ??= EventWaitHandle.TryOpenExisting(eventBase + ".Armed", out var waitArmed) ? waitArmed : null;
				ready ??= EventWaitHandle.TryOpenExisting(eventBase + ".Ready", out var waitReady) ? waitReady : null;
				// All three handoff events must be open and Ready already signalled; WaitOne(0)
				// tests the signal without blocking.
				if (abort is not null && commit is not null && armed is not null && ready?.WaitOne(0) == true)
				{
					var result = new Handoff(commit, armed, abort);
					// Nulling these locals moves ownership to the Handoff, so the finally block
					// neither aborts nor disposes them, while ready is still disposed because the
					// handoff never uses it.
					abort = commit = armed = null; // kept helper waits until the app commits or aborts
					return result;
				}
				// A helper that has exited, for example after failing a check or a hash mismatch,
				// can never signal Ready, so polling stops early.
				if (helper?.HasExited == true)
					break;
				await Task.Delay(50).ConfigureAwait(false);
			}
			throw new InvalidOperationException("The update installation helper did not become ready.");
		}
		finally
		{
			// On any failure path abort is still set here if it was opened, so the helper is told
			// to exit instead of waiting for a commit. After success it is null and nothing is
			// signalled.
			abort?.Set();
			abort?.Dispose();
			commit?.Dispose();
			armed?.Dispose();
			ready?.Dispose();
			helper?.Dispose(); // does not stop the detached helper
		}
	}

	/// <summary>
	/// Builds the -EncodedCommand argument: a bootstrap that assigns the payload to $data,
	/// decompresses the installer script and runs it as a script block, encoded as base64 of
	/// UTF-16LE text.
	/// </summary>
	private static string BuildBootstrap(string payload)
	{
		using var buffer = new MemoryStream();
		// leaveOpen keeps buffer usable after gzip is disposed, and that disposal must happen
		// before ToArray so the final compressed block is written.
		using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
			gzip.Write(Encoding.UTF8.GetBytes(InstallerScript));
		string compressed = Convert.ToBase64String(buffer.ToArray());
		// The script reads $data from the bootstrap's scope, so this variable name and the one in
		// InstallerScript must match.
		string bootstrap = $"$data = '{payload}'\n$source = [IO.MemoryStream]::new([Convert]::FromBase64String('{compressed}'))\n$decoder = [IO.Compression.GZipStream]::new($source, [IO.Compression.CompressionMode]::Decompress)\n$reader = [IO.StreamReader]::new($decoder, [Text.Encoding]::UTF8)\ntry {{ $script = $reader.ReadToEnd() }} finally {{ $reader.Dispose() }}\n& ([ScriptBlock]::Create($script))";
		return Convert.ToBase64String(Encoding.Unicode.GetBytes(bootstrap));
	}

	/// <summary>
	/// Re-checks the user SID, elevation and every payload field, creates the events, confirms the
	/// parent by start time, and matches the install root against the uninstall registry entry and
	/// the marker file. It locks every directory on both paths and hashes the locked installer,
	/// then sets Ready. Setup runs with /S only after Commit, Armed and the parent's exit, and it
	/// succeeds only on exit code 0 with matching DisplayVersion and config.json. The staged file
	/// is deleted unless setup may still be running, and failures after approval show a message
	/// box.
	/// </summary>
	private const string InstallerScript = """
$ErrorActionPreference = 'Stop'
$p = ConvertFrom-Json -InputObject ([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($data)))
$abort = $commit = $armed = $ready = $parent = $installer = $setup = $null
$lockedDirectories = [Collections.Generic.List[IDisposable]]::new()
$cleanup = $approved = $incomplete = $false
$stageLock = -1
$failure = 0

function CanonicalPath([string] $path) {
    if ($path -notmatch '\A[A-Za-z]:\\[^:]+\z' -or [IO.Path]::GetFullPath($path) -cne $path -or
        [IO.DriveInfo]::new($path.Substring(0, 3)).DriveType -ne [IO.DriveType]::Fixed) { throw 'path' }
    $path
}

function LockDirectories([string] $path) {
    $parts = [Collections.Generic.Stack[string]]::new()
    for ($dir = [IO.DirectoryInfo]::new($path); $null -ne $dir.Parent; $dir = $dir.Parent) {
        $parts.Push($dir.FullName)
    }
    foreach ($part in $parts) { $lockedDirectories.Add([CalroTorUpdateNative]::Lock($part, $true)) }
}

function ReadText([string] $path) {
    $file = [IO.FileStream]::new([CalroTorUpdateNative]::Lock($path, $false), [IO.FileAccess]::Read)
    try {
        if ($file.Length -gt 65536) { throw 'metadata' }
        $reader = [IO.StreamReader]::new($file, [Text.Encoding]::UTF8)
        try { $reader.ReadToEnd() } finally { $reader.Dispose() }
    } finally { $file.Dispose() }
}

function TestInstall([string] $root, [bool] $updated) {
    $view = if ([Environment]::Is64BitOperatingSystem) { [Microsoft.Win32.RegistryView]::Registry64 }
        else { [Microsoft.Win32.RegistryView]::Registry32 }
    $machine = [Microsoft.Win32.RegistryKey]::OpenBaseKey([Microsoft.Win32.RegistryHive]::LocalMachine, $view)
    try {
        $package = $machine.OpenSubKey('Software\Microsoft\Windows\CurrentVersion\Uninstall\' + $p.installationId)
        if ($null -eq $package) { throw 'installation' }
        try {
            $registered = $package.GetValue('InstallLocation', $null, [Microsoft.Win32.RegistryValueOptions]::DoNotExpandEnvironmentNames)
            if ($registered -ine $root -or $package.GetValue('Architecture') -cne $p.runtime -or
                ($updated -and $package.GetValue('DisplayVersion') -cne $p.expectedVersion)) { throw 'installation' }
        } finally { $package.Dispose() }
        $state = $machine.OpenSubKey('Software\' + $p.installationId + '\Setup')
        if ($null -ne $state) {
            try { if ($null -ne $state.GetValue('PendingInstallLocation')) { throw 'pending' } }
            finally { $state.Dispose() }
        }
    } finally { $machine.Dispose() }
    if ((ReadText ([IO.Path]::Combine($root, '.calrotor-machine-install'))) -cne $p.installationId) { throw 'brand' }
}

try {
    $identity = [Security.Principal.WindowsIdentity]::GetCurrent()
    try {
        $principal = [Security.Principal.WindowsPrincipal]::new($identity)
        if ($identity.User.Value -cne $p.userSid -or
            $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator) -ne $p.protectedStage) { exit 1 }
    } finally { $identity.Dispose() }
    if ($p.installationId -cnotmatch '\A[A-Za-z0-9_-]{1,64}\z' -or
        $p.installationId -match '\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z' -or
        $p.eventBase -cnotmatch ('\ALocal\\' + [Regex]::Escape($p.installationId) + '\.Update\.[0-9a-f]{32}\z') -or
        $p.sha256 -notmatch '\A[0-9a-f]{64}\z' -or $p.expectedVersion -cnotmatch '\A[0-9A-Za-z.+-]{1,64}\z' -or
        $p.runtime -cnotmatch '\Awin-(?:x64|arm64|x86)\z' -or
        ($p.processId -isnot [int] -and $p.processId -isnot [long]) -or $p.processId -le 0 -or
        $p.creationTime -isnot [long] -or $p.english -isnot [bool] -or $p.protectedStage -isnot [bool]) { exit 1 }

    $ready = [Threading.EventWaitHandle]::new($false, 'ManualReset', $p.eventBase + '.Ready')
    $commit = [Threading.EventWaitHandle]::new($false, 'ManualReset', $p.eventBase + '.Commit')
    $armed = [Threading.EventWaitHandle]::new($false, 'ManualReset', $p.eventBase + '.Armed')
    $abort = [Threading.EventWaitHandle]::new($false, 'ManualReset', $p.eventBase + '.Abort')

    Add-Type -TypeDefinition @'
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

public static class CalroTorUpdateNative {
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeWaitHandle OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeWaitHandle process, out long created, out long exited, out long kernel, out long user);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, out AttributeTag info, uint size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int MessageBox(IntPtr parent, string text, string title, uint type);

    [StructLayout(LayoutKind.Sequential)]
    private struct AttributeTag { public uint Attributes; public uint Tag; }

    public static System.Threading.WaitHandle Parent(int processId, long creationTime) {
        var handle = OpenProcess(0x101000, false, processId); // SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION
        long created, exited, kernel, user;
        if (handle.IsInvalid || !GetProcessTimes(handle, out created, out exited, out kernel, out user) || created != creationTime) {
            handle.Dispose();
            throw new InvalidOperationException("parent");
        }
        return new ProcessWaitHandle(handle);
    }

    private sealed class ProcessWaitHandle : System.Threading.WaitHandle {
        internal ProcessWaitHandle(SafeWaitHandle handle) { SafeWaitHandle = handle; }
    }

    public static SafeFileHandle Lock(string path, bool directory) {
        // Open the object itself and prevent rename/deletion until this handle closes.
        var handle = CreateFile(path, directory ? 0x80u : 0x80000000u, directory ? 3u : 1u,
            IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
        AttributeTag info;
        if (handle.IsInvalid || !GetFileInformationByHandleEx(handle, 9, out info, 8) ||
            (info.Attributes & 0x400) != 0 || ((info.Attributes & 0x10) != 0) != directory) {
            handle.Dispose();
            throw new IOException("file");
        }
        return handle;
    }
}
'@

    $parent = [CalroTorUpdateNative]::Parent($p.processId, $p.creationTime)
    $exe = CanonicalPath $p.installedExecutable
    $app = [IO.Path]::GetDirectoryName($exe)
    $root = [IO.Path]::GetDirectoryName($app)
    if ([IO.Path]::GetFileName($app) -ine 'app' -or
        [IO.Path]::GetFileName($exe) -notmatch ('\A(?:' + [Regex]::Escape($p.installationId) + '|CalroTor)\.exe\z')) { throw 'installation' }
    LockDirectories $root
    TestInstall $root $false

    $installerPath = CanonicalPath $p.installerPath
    $stage = [IO.Path]::GetDirectoryName($installerPath)
    $stageParent = if ($p.protectedStage) { $root } else { [IO.Path]::GetTempPath().TrimEnd('\') }
    if ([IO.Path]::GetFileName($stage) -cnotmatch '\ACalroTor-WindowsUpdate-[0-9a-f]{32}\z' -or
        [IO.Path]::GetDirectoryName($stage) -ine $stageParent -or
        [IO.Path]::GetFileName($installerPath) -cne 'update.exe') { throw 'staging' }
    LockDirectories $stage
    $stageLock = $lockedDirectories.Count - 1
    $installer = [IO.FileStream]::new([CalroTorUpdateNative]::Lock($installerPath, $false), [IO.FileAccess]::Read)
    $cleanup = $true
    if ($installer.Length -le 0 -or $installer.Length -gt 268435456) { throw 'size' }
    $sha = [Security.Cryptography.SHA256]::Create()
    try { $digest = [BitConverter]::ToString($sha.ComputeHash($installer)).Replace('-', '') }
    finally { $sha.Dispose() }
    if ($digest -ine $p.sha256) { throw 'verification' }

    [void] $ready.Set()
    if ([Threading.WaitHandle]::WaitAny([Threading.WaitHandle[]] @($abort, $parent, $commit), 120000) -ne 2) { exit 0 }
    [void] $armed.Set()
    $shutdown = [Threading.WaitHandle]::WaitAny([Threading.WaitHandle[]] @($abort, $parent), 60000)
    if ($shutdown -eq 0) { exit 0 }
    $approved = $true
    if ($shutdown -ne 1) { $failure = 1; throw 'shutdown' }

    $start = [Diagnostics.ProcessStartInfo]::new($installerPath, '/S')
    $start.UseShellExecute = -not $p.protectedStage
    if (-not $p.protectedStage) { $start.Verb = 'runas' }
    $start.WorkingDirectory = [Environment]::SystemDirectory
    try { $setup = [Diagnostics.Process]::Start($start) }
    catch {
        if ($_.Exception.InnerException -is [ComponentModel.Win32Exception] -and
            $_.Exception.InnerException.NativeErrorCode -eq 1223) { $failure = 2 }
        throw
    }
    if ($null -eq $setup) { throw 'setup' }
    $incomplete = $true
    if (-not $setup.WaitForExit(900000)) { $failure = 3; throw 'timeout' }
    $incomplete = $false
    if ($setup.ExitCode -ne 0) { throw 'setup' }

    TestInstall $root $true
    LockDirectories $app
    $config = ConvertFrom-Json -InputObject (ReadText ([IO.Path]::Combine($app, 'config.json')))
    if ($config.installationId -cne $p.installationId -or $config.version -cne $p.expectedVersion) { throw 'version' }
    $updatedExe = [IO.Path]::Combine($app, $p.installationId + '.exe')
    $updatedLease = [CalroTorUpdateNative]::Lock($updatedExe, $false)
    try {
        $restart = [Diagnostics.ProcessStartInfo]::new($updatedExe)
        $restart.UseShellExecute = $false
        $restart.WorkingDirectory = $app
        if ($p.protectedStage) {
            $restart.EnvironmentVariables['TEMP'] = $p.tempDirectory
            $restart.EnvironmentVariables['TMP'] = $p.tempDirectory
        }
        $newProcess = [Diagnostics.Process]::Start($restart)
        if ($null -eq $newProcess) { throw 'restart' }
        $newProcess.Dispose()
    } finally { $updatedLease.Dispose() }
} catch {
    if ($failure -eq 0) { $failure = 4 }
} finally {
    if ($null -ne $setup) { $setup.Dispose() }
    if ($null -ne $installer) { $installer.Dispose() }
    for ($i = $lockedDirectories.Count - 1; $i -ge 0; $i--) {
        if ($cleanup -and -not $incomplete -and $i -eq $stageLock) {
            try { [IO.File]::Delete($installerPath) } catch { }
            $lockedDirectories[$i].Dispose()
            try { [IO.Directory]::Delete($stage, $false) } catch { }
        } else { $lockedDirectories[$i].Dispose() }
    }
    foreach ($handle in @($parent, $ready, $commit, $armed, $abort)) { if ($null -ne $handle) { $handle.Dispose() } }
}

if ($approved -and $failure -ne 0) {
    $title = if ($p.english) { 'App update' } else { '应用更新' }
    $message = switch ($failure) {
        1 { if ($p.english) { 'The app did not finish closing. Close it and try the update again.' } else { '应用尚未完全退出。请退出应用后重试更新。' } }
        2 { if ($p.english) { 'Administrator approval was canceled. Open the app from Start to try again.' } else { '已取消管理员授权。可从开始菜单打开应用并重试。' } }
        3 { if ($p.english) { 'Setup is taking longer than expected. Wait for it to finish before opening the app.' } else { '安装尚未完成。请等待安装程序结束后再打开应用。' } }
        default { if ($p.english) { 'The update could not finish. Check the installation or download the installer from the official site.' } else { '未能完成更新。请检查安装，或从官网下载安装程序。' } }
    }
    [void] [CalroTorUpdateNative]::MessageBox([IntPtr]::Zero, $message, $title, 0x10010)
}
""";
}
