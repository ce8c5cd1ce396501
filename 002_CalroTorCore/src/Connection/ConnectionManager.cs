/*
 * Runs one mihomo core connection at a time. It covers connecting, disconnecting, switching nodes
 * and modes, measuring latency, background health and traffic monitoring, and restoring the
 * Windows system proxy. Public operations are serialized by the `operations` semaphore. Start and
 * update cancellation sources are published under `cancellationLock`, so DisconnectAsync and
 * DisposeAsync can cancel in-flight work before waiting for that semaphore. Connections are built
 * by EstablishConnectionAsync and torn down by CleanUpAsync and ReleaseConnectionAsync, which
 * leave State at RestorationRequired when the proxy restore or core shutdown fails. Latency tests
 * run on a background task that releases the semaphore early; each result is tied to the identity
 * of its CancellationTokenSource under `latencyResultsLock`.
 */
using CalroTor.Core.Services;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CalroTor.Core.Connection;

public sealed class ConnectionManager : IAsyncDisposable
{
	/// <summary>
	/// Upper bound on concurrent VerifyAsync probes that MeasureAsync runs through
	/// Parallel.ForEachAsync.
	/// </summary>
	private const int MaxConcurrentLatencyTests = 8;
	private readonly ISystemProxy systemProxy;
	private readonly string workRoot;
	private readonly string corePath;
	private readonly string installationId;
	/// <summary>
	/// Gate for every public operation and for each monitor tick. SemaphoreSlim is not reentrant,
	/// so private helpers that run while it is held must never wait on it again.
	/// </summary>
	private readonly SemaphoreSlim operations = new(1, 1);
	/// <summary>
	/// Guards startCancellation and updateCancellation, which CancelConnectionWork reads without
	/// holding the semaphore.
	/// </summary>
	private readonly object cancellationLock = new();
	/// <summary>
	/// Guards latencyCancellation, IsTesting, latencies and completedLatencyTests, because parallel
	/// probe callbacks write them while another operation may hold the semaphore.
	/// </summary>
	private readonly object latencyResultsLock = new();
	private CancellationTokenSource? startCancellation;
	private CancellationTokenSource? updateCancellation;
	private CancellationTokenSource? monitorCancellation;
	private CancellationTokenSource? latencyCancellation;
	/// <summary>
	/// Most recently queued measurement task. A new test awaits it first, so a cancelled test still
	/// winding down never overlaps the next one.
	/// </summary>
	private Task? latencyTest;
	private MihomoEngine? engine;
	private MihomoProfile? currentProfile;
	/// <summary>
	/// Immutable collections let Latencies and LatencyTestsCompleted hand out snapshots without
	/// taking the lock.
	/// </summary>
	private ImmutableDictionary<string, int?> latencies = ImmutableDictionary<string, int?>.Empty;
	private ImmutableHashSet<string> completedLatencyTests = ImmutableHashSet<string>.Empty;
	private int? requestedProxyPort;
	/// <summary>
	/// Set before systemProxy.Prepare and cleared only after a successful Restore, so any failure
	/// in between still triggers a restore attempt.
	/// </summary>
	private bool systemProxyMayNeedRestore;
	private bool disposed;
	public ConnectionManager(ISystemProxy systemProxy, string stateDirectory, string? corePath)
		: this(systemProxy, stateDirectory, corePath, "CalroTor") { }
	public ConnectionManager(ISystemProxy systemProxy, string stateDirectory, string? corePath = null, string installationId = "CalroTor")
	{
		if (!BrandConfiguration.IsValidInstallationId(installationId))
			throw new ArgumentException("Invalid installation identifier.", nameof(installationId));
		this.systemProxy = systemProxy;
		// Non-elevated core runs live under stateDirectory/core-runs; RecoverAsync scans this same
		// folder for leftover runs.
		workRoot = Path.Combine(stateDirectory, "core-runs");
		// The null-forgiving operator only silences the warning; a null corePath is stored and
		// passed to MihomoEngine unchanged.
		this.corePath = corePath!;
		this.installationId = installationId;
	}

	public event EventHandler? Changed;
	public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
	public IReadOnlyList<ProxyNode> Nodes { get; private set; } = [];
	public ProxyNode? SelectedNode { get; private set; }
	public RouteMode Mode { get; private set; }
	public DateTimeOffset? ConnectedAt { get; private set; }
	public int? ActivePort { get; private set; }
	public TrafficRates? Traffic { get; private set; }
	public string? StatusMessage { get; private set; }
	public bool HasError { get; private set; }
	public bool IsTesting { get; private set; }
	public bool IsUpdating { get; private set; }
	/// <summary>
	/// True only when the outstanding restoration is the system proxy, not when only the core
	/// failed to stop.
	/// </summary>
	public bool HasPendingSystemProxyRestore =>
		State == ConnectionState.RestorationRequired && systemProxyMayNeedRestore;
	public IReadOnlyDictionary<string, int?> Latencies => latencies;
	public int LatencyTestsCompleted => completedLatencyTests.Count;
	public static bool IsRunningElevated => MihomoEngine.IsWindowsElevated;
	/// <summary>
	/// While no test is running this is false for every id; during a test it is true until that
	/// id's result is recorded.
	/// </summary>
	public bool IsLatencyTestPending(string id) => IsTesting && !completedLatencyTests.Contains(id);

	/// <summary>
	/// Node switches, mode switches and latency tests are only allowed in a stable state and never
	/// while another update is running.
	/// </summary>
	private bool CanUpdate() => !IsUpdating && State is ConnectionState.Disconnected or ConnectionState.Connected;

	/// <summary>
	/// Startup cleanup that runs only in the Disconnected state. It restores a system proxy left
	/// from an earlier run, and on failure enters RestorationRequired so DisconnectAsync can retry
	/// the restore.
	/// </summary>
	public async Task RecoverAsync()
	{
		await operations.WaitAsync();
		try
		{
			if (disposed || State != ConnectionState.Disconnected) return;
			try { systemProxy.Restore(); }
			catch (Exception ex)
			{
				systemProxyMayNeedRestore = true;
				State = ConnectionState.RestorationRequired;
				Report(ex.Message, true);
			}
			try
			{
				// Elevated runs keep their core directories in a protected location keyed by
				// installationId instead of workRoot.
				string? runDirectory = IsRunningElevated
					? MihomoEngine.GetProtectedRunDirectory(installationId)
					: workRoot;
				if (runDirectory is null || !Directory.Exists(runDirectory)) return;
				// Only names that are "run-" plus a 32-digit "N" GUID are deleted; "run-test", for
				// example, fails TryParseExact and is kept. I/O and access errors end the scan
				// silently.
				foreach (string directory in Directory.EnumerateDirectories(runDirectory, "run-*"))
					if (Guid.TryParseExact(Path.GetFileName(directory)[4..], "N", out _))
						MihomoEngine.TryDeleteRun(directory);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
		finally { operations.Release(); }
	}

	/// <summary>
	/// Accepted only while Disconnected or RestorationRequired. It cancels any latency test and
	/// clears its results so old measurements cannot attach to the new node list.
	/// </summary>
	public async Task SetProfileAsync(
		MihomoProfile? profile, CancellationToken cancellationToken = default)
	{
		await operations.WaitAsync(cancellationToken);
		try
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (disposed || State is not (ConnectionState.Disconnected or ConnectionState.RestorationRequired))
				return;
			CancellationTokenSource? previous;
			lock (latencyResultsLock)
			{
				previous = latencyCancellation;
				latencyCancellation = null;
				IsTesting = false;
				latencies = latencies.Clear();
				completedLatencyTests = completedLatencyTests.Clear();
			}
			// Cancel runs after leaving the lock, so registered token callbacks never execute
			// while latencyResultsLock is held.
			previous?.Cancel();
			currentProfile = profile;
			string? selection = SelectedNode?.Id;
			Nodes = profile?.Nodes ?? [];
			// Keeps the previous selection when the new profile has a node with the same id;
			// otherwise picks the first node, or null for an empty profile.
			SelectedNode = Nodes.FirstOrDefault(node => node.Id == selection) ?? Nodes.FirstOrDefault();
			// In RestorationRequired the restoration error stays visible instead of being cleared.
			if (State == ConnectionState.Disconnected) { StatusMessage = null; HasError = false; }
			Notify();
		}
		finally { operations.Release(); }
	}

	/// <summary>
	/// Merges extra tags into matching nodes, skipping the call if the profile changed since the
	/// caller captured expectedProfile. New tags come first with ordinal duplicates dropped: adding
	/// ["a","b"] to existing ["b","c"] yields ["a","b","c"].
	/// </summary>
	public async Task ApplyNodeTags(
		IReadOnlyDictionary<string, IReadOnlyList<string>> tagsById,
		MihomoProfile? expectedProfile = null)
	{
		await operations.WaitAsync();
		try
		{
			if (disposed || tagsById.Count == 0 ||
				(expectedProfile is not null && !ReferenceEquals(currentProfile, expectedProfile))) return;
			Nodes = Array.AsReadOnly(Nodes.Select(node =>
				tagsById.TryGetValue(node.Id, out var tags) && tags.Count > 0
					? node with { Tags = Array.AsReadOnly(tags.Concat(node.Tags ?? []).Distinct(StringComparer.Ordinal).ToArray()) }
					: node).ToArray());
			// Records are replaced with new instances, so SelectedNode is looked up again to point
			// at the updated one.
			SelectedNode = Nodes.FirstOrDefault(node => node.Id == SelectedNode?.Id);
			Notify();
		}
		finally { operations.Release(); }
	}

	/// <summary>
	/// The state check runs before the semaphore, so a toggle during Connecting reaches
	/// DisconnectAsync, which cancels the pending start instead of queuing behind it.
	/// </summary>
	public async Task ToggleAsync(int? port = null)
	{
		if (State != ConnectionState.Disconnected) { await DisconnectAsync(); return; }
		await operations.WaitAsync();
		try
		{
			if (disposed || State != ConnectionState.Disconnected) return;
			var node = SelectedNode;
			if (node is null || currentProfile is not { } profile) { Report("No nodes are available. Refresh the subscription and try again.", true); return; }
			if (!CheckTunPrivilege(Mode)) return;
			using var start = new CancellationTokenSource();
			// Published so DisconnectAsync can cancel the attempt. The inner finally clears it
			// before `using` disposes the source, so CancelConnectionWork never cancels a disposed
			// source.
			lock (cancellationLock) startCancellation = start;
			State = ConnectionState.Connecting;
			Report("Preparing connection…");
			try
			{
				await EstablishConnectionAsync(profile, node.Id, Mode, port, start.Token);
				Report("Connected to " + node.Name);
			}
			catch (OperationCanceledException) when (start.IsCancellationRequested)
			{
				// Only cancellation of this attempt's own source counts as a user cancel; other
				// OperationCanceledExceptions go to the error branch with their message.
				await CleanUpAsync("Connection canceled");
			}
			catch (Exception ex)
			{
				await CleanUpAsync(ex.Message, true);
			}
			finally { lock (cancellationLock) startCancellation = null; }
		}
		finally { operations.Release(); }
	}

	/// <summary>
	/// Cancels pending start or update work first; otherwise this would wait until the connection
	/// attempt finished. From RestorationRequired it retries the failed restoration.
	/// </summary>
	public async Task DisconnectAsync()
	{
		CancelConnectionWork();
		await operations.WaitAsync();
		try
		{
			if (disposed || State == ConnectionState.Disconnected) return;
			bool restorationOnly = State == ConnectionState.RestorationRequired;
			bool systemRestore = restorationOnly && systemProxyMayNeedRestore;
			State = ConnectionState.Disconnecting;
			Report(systemRestore ? "Restoring system proxy…" :
				restorationOnly ? "Restoring network settings…" : "Disconnecting…");
			await CleanUpAsync(systemRestore ? "System proxy restored" :
				restorationOnly ? "Network settings restored" : "Disconnected");
		}
		finally { operations.Release(); }
	}

	/// <summary>
	/// Unknown ids and the already-selected id are ignored. While disconnected this only changes
	/// the selection; while connected the node is verified through the running core before
	/// switching.
	/// </summary>
	public async Task SelectNodeAsync(string id)
	{
		await operations.WaitAsync();
		try
		{
			if (disposed || !CanUpdate() || SelectedNode?.Id == id ||
				Nodes.FirstOrDefault(node => node.Id == id) is not { } node) return;
			if (State != ConnectionState.Connected) { SelectedNode = node; Notify(); return; }
			if (currentProfile is not { } profile || engine is not { } running) return;
			await UpdateAsync("Switching nodes…", "Switched to " + node.Name,
				async cancellationToken =>
				{
					var verified = await running.VerifyAsync(profile, id, cancellationToken);
					await running.SelectAsync(verified.Resolved, true, cancellationToken);
					// RememberLatency also sets SelectedNode to this id, which is how the
					// selection changes in the connected path.
					RememberLatency(id, verified.Delay);
				});
		}
		finally { operations.Release(); }
	}

	/// <summary>
	/// Switches between proxy and TUN interception restart the core through
	/// ChangeInterceptionAsync; other changes are applied in place. Off Windows UsesTun is always
	/// false, so only the in-place path runs.
	/// </summary>
	public async Task SetModeAsync(RouteMode mode)
	{
		if (mode is not (RouteMode.Smart or RouteMode.Global)) throw new ArgumentOutOfRangeException(nameof(mode));
		await operations.WaitAsync();
		try
		{
			if (disposed || !CanUpdate() || Mode == mode) return;
			if (State != ConnectionState.Connected) { Mode = mode; Notify(); return; }
			var running = engine;
			if (running is null) return;
			if (UsesTun(mode) != UsesTun(Mode))
			{
				if (CheckTunPrivilege(mode) && currentProfile is { } profile && SelectedNode is { } node)
					await ChangeInterceptionAsync(profile, node.Id, mode);
				return;
			}
			await UpdateAsync("Switching connection mode…", "Connection mode switched",
				async cancellationToken =>
				{
					await running.SetModeAsync(mode, true, cancellationToken);
					// Mode changes only after the core has accepted the new mode.
					Mode = mode;
				});
		}
		finally { operations.Release(); }
	}

	static bool UsesTun(RouteMode mode) => OperatingSystem.IsWindows() && mode == RouteMode.Global;

	private bool CheckTunPrivilege(RouteMode mode)
	{
		if (!UsesTun(mode) || IsRunningElevated) return true;
		Report("Global mode requires administrator permissions.", true);
		return false;
	}

	/// <summary>
	/// Callers hold the semaphore and clean up on any exception. Only the final block sets the
	/// Connected fields, so a failed attempt leaves State and ActivePort as they were.
	/// </summary>
	private async Task EstablishConnectionAsync(MihomoProfile profile, string nodeId,
		RouteMode mode, int? port, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		bool tun = UsesTun(mode);
		if (tun) latencyCancellation?.Cancel();
		else
		{
			// The flag is set before Prepare so that a failure anywhere later still restores the
			// proxy during cleanup.
			systemProxyMayNeedRestore = true;
			systemProxy.Prepare();
		}
		var running = new MihomoEngine(workRoot, corePath, installationId);
		// Stored before StartAsync so cleanup can dispose a core that failed partway through
		// starting.
		engine = running;
		int localPort = await running.StartAsync(profile, profile.CoreName(nodeId), mode, port, cancellationToken, tun);
		var verified = await running.VerifyAsync(profile, nodeId, cancellationToken);
		await running.SelectAsync(verified.Resolved, true, cancellationToken);
		cancellationToken.ThrowIfCancellationRequested();
		if (tun) await running.EnableTunAsync(cancellationToken);
		else systemProxy.Enable(localPort);
		cancellationToken.ThrowIfCancellationRequested();
		// Catches a core that exited during setup even though every call succeeded.
		if (!running.IsRunning) throw new CoreException(CoreFailure.Stopped);
		RememberLatency(nodeId, verified.Delay);
		// Kept so ChangeInterceptionAsync can reconnect with the port the user originally
		// requested.
		requestedProxyPort = port;
		Mode = mode;
		ConnectedAt = DateTimeOffset.Now;
		ActivePort = localPort;
		State = ConnectionState.Connected;
		BeginMonitoring(running, tun);
	}

	/// <summary>
	/// Tears down and reconnects in the new mode; if that fails, reconnects in the previous mode.
	/// If a release fails, the method returns and the state stays RestorationRequired.
	/// </summary>
	private async Task ChangeInterceptionAsync(
		MihomoProfile profile, string nodeId, RouteMode mode)
	{
		var previousMode = Mode;
		var port = requestedProxyPort;
		using var change = new CancellationTokenSource();
		lock (cancellationLock) updateCancellation = change;
		IsUpdating = true;
		State = ConnectionState.Connecting;
		Report("Switching connection mode…");
		try
		{
			if (!await ReleaseConnectionAsync()) return;
			try
			{
				await EstablishConnectionAsync(profile, nodeId, mode, port, change.Token);
				Report("Connection mode switched");
			}
			catch (Exception error)
			{
				// The requested mode failed after releasing the previous one, so restore
				// the previous mode while retaining the previous proxy port request.
				if (!await ReleaseConnectionAsync()) return;
				// A disconnect requested during the switch skips the rollback and leaves the
				// connection closed.
				if (change.IsCancellationRequested)
				{
					State = ConnectionState.Disconnected;
					Report("Connection canceled");
					return;
				}
				try
				{
					await EstablishConnectionAsync(
						profile, nodeId, previousMode, port, change.Token);
					Report("Could not switch connection mode. " + error.Message + " Previous mode restored.", true);
				}
				catch (Exception rollbackError)
				{
					if (change.IsCancellationRequested) await CleanUpAsync("Connection canceled");
					else await CleanUpAsync(
						"Could not switch connection mode or reconnect. " + rollbackError.Message, true);
				}
			}
		}
		finally
		{
			lock (cancellationLock) updateCancellation = null;
			IsUpdating = false;
			Notify();
		}
	}

	/// <summary>
	/// Setup happens under the semaphore, which is released before the measurement is awaited, so
	/// disconnects and other operations can run during the test.
	/// </summary>
	public async Task TestLatencyAsync()
	{
		await operations.WaitAsync();
		Task task;
		IReadOnlyList<ProxyNode> nodes;
		MihomoProfile? profile;
		MihomoEngine? activeTun;
		Task? previousTest;
		CancellationTokenSource cancellation;
		try
		{
			if (disposed || IsTesting || !CanUpdate()) return;
			if (Nodes.Count == 0 || currentProfile is not { } current) { Report("No nodes to test. Refresh the subscription and try again.", true); return; }
			profile = current;
			cancellation = new CancellationTokenSource();
			lock (latencyResultsLock)
			{
				latencyCancellation = cancellation;
				completedLatencyTests = completedLatencyTests.Clear();
				IsTesting = true;
			}
			// Snapshot the current nodes before queuing the measurement. Profile
			// replacement cancels this operation first, so responses cannot be
			// assigned to a different subscription generation.
			nodes = Nodes;
			// Only a connected TUN core is reused for probing; when disconnected or in
			// system-proxy mode, MeasureAsync starts a temporary core.
			activeTun = State == ConnectionState.Connected && UsesTun(Mode) ? engine : null;
			previousTest = latencyTest;
			Report("Testing node latency…");
			task = Task.Run(() => MeasureAsync(nodes, profile, activeTun, previousTest, cancellation));
			latencyTest = task;
		}
		finally
		{
			operations.Release();
		}
		await task;
	}

	/// <summary>
	/// Probes every snapshot node and records results only while `cancellation` is still the
	/// current latencyCancellation. Final bookkeeping runs under the semaphore, and the source is
	/// always disposed here.
	/// </summary>
	private async Task MeasureAsync(
		IReadOnlyList<ProxyNode> nodes, MihomoProfile profile, MihomoEngine? activeTun,
		Task? previousTest, CancellationTokenSource cancellation)
	{
		try
		{
			var results = new Dictionary<string, int?>(StringComparer.Ordinal);
			string? failure = null;
			try
			{
				if (previousTest is not null) await previousTest;
				cancellation.Token.ThrowIfCancellationRequested();
				// Reuse the active TUN core for measurements instead of starting
				// another temporary core.
				MihomoEngine? temporary = activeTun is null
					? new MihomoEngine(workRoot, corePath, installationId) : null;
				try
				{
					if (temporary is not null)
						await temporary.StartAsync(profile, null, RouteMode.Smart, null,
							cancellation.Token, false);
					var probe = activeTun ?? temporary!;
					await Parallel.ForEachAsync(nodes,
						new ParallelOptions
						{
							CancellationToken = cancellation.Token,
							MaxDegreeOfParallelism = MaxConcurrentLatencyTests
						},
						async (node, token) =>
						{
							int? delay;
							try
							{
								delay = (await probe.VerifyAsync(profile, node.Id, token))
									.Delay;
							}
							catch (CoreException ex)
								when (ex.Failure == CoreFailure.NoProbeResponse)
							{
								// No probe response counts as a timeout (null). Any other failure
								// aborts the whole run and is reported via `failure`.
								delay = null;
							}
							lock (latencyResultsLock)
							{
								// Checked inside the lock so no result is written once the test is
								// cancelled, even if its probe has already returned.
								token.ThrowIfCancellationRequested();
								// A newer test or a profile change replaced the source, so this
								// result belongs to an older run and is dropped.
								if (!ReferenceEquals(latencyCancellation, cancellation))
									return;
								results[node.Id] = delay;
								latencies = latencies.SetItem(node.Id, delay);
								completedLatencyTests =
									completedLatencyTests.Add(node.Id);
							}
							Notify();
						});
				}
				finally
				{
					if (temporary is not null) await temporary.DisposeAsync();
				}
			}
			catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
			catch (Exception ex) { failure = ex.Message; }
			await operations.WaitAsync();
			try
			{
				lock (latencyResultsLock)
				{
					// An older run exits without touching the state that belongs to a newer test.
					if (!ReferenceEquals(latencyCancellation, cancellation)) return;
					latencyCancellation = null;
					IsTesting = false;
				}
				latencyTest = null;
				if (disposed) return;
				if (cancellation.IsCancellationRequested) { Notify(); return; }
				// Per-node Latency values are copied onto the node records only at the end; during
				// the run, values are read from Latencies.
				Nodes = Array.AsReadOnly(Nodes.Select(node =>
					results.ContainsKey(node.Id) ? node with { Latency = latencies[node.Id] } : node).ToArray());
				SelectedNode = Nodes.FirstOrDefault(node => node.Id == SelectedNode?.Id);
				if (failure is not null) Report("Could not complete the latency test. " + failure, true);
				else
				{
					// With 5 results of which 3 have delays, the message is "3 online · 2 timed
					// out".
					int valid = results.Values.Count(delay => delay.HasValue);
					if (valid == 0)
						Report($"No valid probe response for {results.Count} nodes.", true);
					else
						Report($"{valid} online · {results.Count - valid} timed out");
				}
			}
			finally { operations.Release(); }
		}
		finally { cancellation.Dispose(); }
	}

	/// <summary>
	/// Callers hold the semaphore. ProcessChangeFailed tears the connection down, cancellation by
	/// DisconnectAsync or DisposeAsync ends quietly, and other errors are reported while the
	/// connection stays up.
	/// </summary>
	private async Task UpdateAsync(string progress, string success,
		Func<CancellationToken, Task> action)
	{
		if (!CanUpdate()) return;
		using var update = new CancellationTokenSource();
		lock (cancellationLock) updateCancellation = update;
		IsUpdating = true;
		Report(progress);
		try
		{
			await action(update.Token);
			Report(success);
		}
		catch (CoreException ex) when (ex.Failure == CoreFailure.ProcessChangeFailed)
		{
			await CleanUpAsync(ex.Message, true);
		}
		catch (OperationCanceledException)
			when ((ReferenceEquals(updateCancellation, update) && update.IsCancellationRequested) ||
				disposed)
		{
		}
		catch (Exception ex)
		{
			Report(ex.Message, true);
		}
		finally
		{
			lock (cancellationLock) updateCancellation = null;
			IsUpdating = false;
			Notify();
		}
	}

	private void CancelConnectionWork()
	{
		lock (cancellationLock)
		{
			startCancellation?.Cancel();
			updateCancellation?.Cancel();
		}
	}

	/// <summary>
	/// Fire-and-forget monitor whose token ReleaseConnectionAsync cancels. The background task
	/// disposes the source itself once both loops end.
	/// </summary>
	private void BeginMonitoring(MihomoEngine running, bool tun)
	{
		var monitor = new CancellationTokenSource();
		monitorCancellation = monitor;
		var token = monitor.Token;
		_ = Task.Run(async () =>
		{
			try
			{
				await Task.WhenAll(
					MonitorTrafficAsync(running, token),
					MonitorConnectionAsync(running, tun, token));
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested) { }
			finally
			{
				monitor.Dispose();
			}
		});
	}

	/// <summary>
	/// Restarts the traffic stream one second after it ends or fails, publishing null in between so
	/// stale rates are not shown.
	/// </summary>
	private async Task MonitorTrafficAsync(MihomoEngine running, CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				await foreach (var sample in running.TrafficAsync(cancellationToken))
					await PublishTrafficAsync(sample, running, cancellationToken);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
			catch (Exception ex) when (ex is CoreException or IOException or System.Text.Json.JsonException or OperationCanceledException or ObjectDisposedException or HttpRequestException) { }
			await PublishTrafficAsync(null, running, cancellationToken);
			await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
		}
	}

	private async Task PublishTrafficAsync(
		TrafficRates? sample, MihomoEngine running, CancellationToken cancellationToken)
	{
		await operations.WaitAsync(cancellationToken);
		try
		{
			// Ignores samples from a replaced engine and samples equal to the current value,
			// avoiding redundant Changed events.
			if (State != ConnectionState.Connected ||
				!ReferenceEquals(engine, running) || Traffic == sample) return;
			Traffic = sample;
			Notify();
		}
		finally { operations.Release(); }
	}

	/// <summary>
	/// Every three seconds, checks that the core is alive and that TUN or the system proxy is still
	/// applied; on the first failure it cleans up and stops.
	/// </summary>
	private async Task MonitorConnectionAsync(
		MihomoEngine running, bool tun, CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
			await operations.WaitAsync(cancellationToken);
			try
			{
				// A disconnect may have replaced the process while this tick waited.
				if (!ReferenceEquals(engine, running) || State != ConnectionState.Connected) break;
				string? failure = null;
				if (!running.IsRunning) failure = new CoreException(CoreFailure.Stopped).Message;
				else try
				{
					if (tun && !await running.IsTunActiveAsync(cancellationToken))
						failure = "The Windows tunnel stopped. Reconnect to continue.";
					else if (!tun && !systemProxy.IsApplied())
						failure = "The Windows proxy settings changed. Reconnect to continue.";
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
				catch (Exception ex) { failure = ex.Message; }
				if (failure is not null)
				{
					// CleanUpAsync cancels this monitor's token, which also ends the traffic loop.
					await CleanUpAsync(failure, true);
					break;
				}
			}
			finally { operations.Release(); }
		}
	}

	/// <summary>
	/// If the release fails, the restoration error from ReleaseConnectionAsync remains and the
	/// requested port is kept.
	/// </summary>
	private async Task CleanUpAsync(string message, bool error = false)
	{
		if (!await ReleaseConnectionAsync()) return;
		requestedProxyPort = null;
		State = ConnectionState.Disconnected;
		Report(message, error);
	}

	/// <summary>
	/// Releases transient connection state and the mihomo process. If restoring the
	/// owned network proxy fails, the core is retained so further interception cannot
	/// be started while the Windows setting points at its port.
	/// </summary>
	private async Task<bool> ReleaseConnectionAsync()
	{
		if (UsesTun(Mode)) latencyCancellation?.Cancel();
		monitorCancellation?.Cancel();
		monitorCancellation = null;
		Traffic = null;
		ConnectedAt = null;
		// ActivePort and the engine are kept when this restore fails, so the proxy setting still
		// matches a live core.
		if (systemProxyMayNeedRestore)
		{
			try
			{
				systemProxy.Restore();
				systemProxyMayNeedRestore = false;
			}
			catch (Exception ex)
			{
				State = ConnectionState.RestorationRequired;
				Report(ex.Message, true);
				return false;
			}
		}
		ActivePort = null;
		if (engine is not null)
		{
			try
			{
				await engine.DisposeAsync();
				// Cleared only on success, so a later release retries disposal of the same engine.
				engine = null;
			}
			catch (Exception ex)
			{
				State = ConnectionState.RestorationRequired;
				Report(ex.Message, true);
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Besides recording the delay, this also selects the node, which both connect and node-switch
	/// rely on.
	/// </summary>
	private void RememberLatency(string id, int delay)
	{
		lock (latencyResultsLock) latencies = latencies.SetItem(id, delay);
		Nodes = Array.AsReadOnly(Nodes.Select(n => n.Id == id ? n with { Latency = delay } : n).ToArray());
		SelectedNode = Nodes.FirstOrDefault(n => n.Id == id);
	}

	private void Report(string message, bool error = false)
	{
		StatusMessage = message;
		HasError = error;
		Notify();
	}
	/// <summary>
	/// Handlers run on the calling thread, which can be a thread-pool thread from probes or
	/// monitors.
	/// </summary>
	private void Notify() => Changed?.Invoke(this, EventArgs.Empty);

	/// <summary>
	/// Repeated calls return early. The engine is disposed here too when CleanUpAsync was skipped
	/// or failed to release it.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		CancelConnectionWork();
		await operations.WaitAsync();
		Task? pendingLatencyTest;
		try
		{
			if (disposed) return;
			disposed = true;
			latencyCancellation?.Cancel();
			pendingLatencyTest = latencyTest;
			if (State != ConnectionState.Disconnected) await CleanUpAsync("Disconnected");
			if (engine is not null)
			{
				try
				{
					await engine.DisposeAsync();
					engine = null;
					ActivePort = null;
				}
				catch (Exception ex)
				{
					State = ConnectionState.RestorationRequired;
					Report(ex.Message, true);
				}
			}
		}
		finally { operations.Release(); }
		// Awaited after releasing the semaphore, because MeasureAsync's final step needs the
		// semaphore to finish.
		if (pendingLatencyTest is not null) await pendingLatencyTest;
	}
}
