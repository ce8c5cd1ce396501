using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using CalroTor.Core.Services;

namespace CalroTor.Windows;

internal sealed class SupportTicketMonitor : IDisposable
{
    private const int DetailLimit = 4;
    private const int CacheByteLimit = 4 * 1_048_576;
    private readonly string directory;
    private readonly TimeSpan interval;
    private readonly SynchronizationContext uiContext;
    private Scope? scope;
    private long verificationRound;
    private bool disposed;
    private readonly Dictionary<int, Evidence> evidence = [];
    private readonly Dictionary<int, long> lastAttempt = [];
    private readonly HashSet<int> unread = [];
    private Task pendingSave = Task.CompletedTask;

    public IReadOnlyList<PanelSupportTicket> Tickets { get; private set; } = Array.Empty<PanelSupportTicket>();

    public SupportTicketMonitor(string dataDirectory, TimeSpan? pollInterval = null)
    {
        directory = Path.GetFullPath(dataDirectory);
        interval = pollInterval ?? TimeSpan.FromMinutes(1);
        // Timer.Change rejects due times above uint.MaxValue - 1 ms, and under 1 ms a poll would
        // restart at once.
        if (interval < TimeSpan.FromMilliseconds(1) || interval > TimeSpan.FromMilliseconds(uint.MaxValue - 1))
        {
            throw new ArgumentOutOfRangeException(nameof(pollInterval));
        }
        uiContext = SynchronizationContext.Current
            ?? new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher);
    }

    public event Action? Changed;
    public event Action<PanelClient, AccountSession, PanelSupportTicket, int>? NewReply;
    public SupportTicketLoadState State { get; private set; }
    public bool IsRefreshing { get; private set; }
    public bool LastRefreshFailed { get; private set; }
    public bool HasUnreadReplies => unread.Count > 0;
    public bool IsUnread(int id) => unread.Contains(id);

    public void Configure(PanelClient? client, AccountSession? session)
    {
        if (disposed)
        {
            return;
        }
        var sameEnvironment = client is not null
            && session?.PanelUrl is { } panelUrl
            && SameOrigin(panelUrl, client.GatewayOrigin);
        // With a valid environment, the same client instance and session need no restart; without
        // one, there is nothing to tear down if no scope exists.
        if (sameEnvironment ? scope?.Matches(client!, session!) == true : scope is null)
        {
            return;
        }
        Reset();
        if (!sameEnvironment)
        {
            Changed?.Invoke();
            return;
        }
        var path = CachePath(client!, session!);
        // The read waits for any earlier save so it never reads a cache file that is half written
        // by the previous scope.
        var previousSave = pendingSave;
        var saved = Task.Run(async () =>
        {
            await previousSave.ConfigureAwait(false);
            return ReadCache(path);
        });
        var active = new Scope(client!, session!, path, saved);
        scope = active;
        // The timer starts unarmed and is armed only when a load finishes, so polls never overlap.
        // The callback posts to the UI context, where all state is changed.
        active.Timer = new Timer(_ => uiContext.Post(_ =>
        {
            if (IsCurrent(active)) _ = RefreshAsync();
        }, null));
        _ = RefreshAsync();
    }

    public Task RefreshAsync()
    {
        var active = scope;
        if (active is null || !IsCurrent(active)) return Task.CompletedTask;
        if (active.Refresh is { } current) return current;

        // Awaiters resume later rather than inside the finally block of LoadAsync, so they run
        // after Changed.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        active.Refresh = completion.Task;
        active.Timer?.Change(Timeout.Infinite, Timeout.Infinite);
        IsRefreshing = true;
        LastRefreshFailed = false;
        if (State == SupportTicketLoadState.Idle)
        {
            State = SupportTicketLoadState.Loading;
        }
        // Loading runs on the UI context and not inside this call, so Changed below reports the
        // loading state first.
        uiContext.Post(_ => _ = LoadAsync(active, completion), null);
        Changed?.Invoke();
        return completion.Task;
    }

    public async Task RefreshAfterChangeAsync()
    {
        var active = scope;
        if (active is null || !IsCurrent(active)) return;
        // A refresh already running may have listed before the change, so a fresh one follows it.
        if (active.Refresh is { } current) await current;
        if (IsCurrent(active)) await RefreshAsync();
    }

    /// <summary>
    /// Account activity such as a profile fetch can come with new replies, so the list is read
    /// again. A cancelled token only stops the wait; the refresh itself runs on.
    /// </summary>
    public Task RefreshAfterAccountActivityAsync(CancellationToken cancellationToken)
        => RefreshAfterChangeAsync().WaitAsync(cancellationToken);

    public void MarkRead(PanelSupportTicketDetail detail, PanelClient client, AccountSession session)
    {
        var active = scope;
        if (active is null || !IsCurrent(active) || active.Session != session
            || !SameOrigin(active.Client.GatewayOrigin, client.GatewayOrigin)
            || !TryReadMessages(detail, detail.Ticket.Id, out var messages)) return;
        // The first-list hold is dropped only when this detail is at least as new as the date
        // captured then and does not go back on recorded message ids.
        if (active.InitialTicketDates is { } suppressed
            && suppressed.TryGetValue(detail.Ticket.Id, out var suppressedDate)
            && (!suppressedDate.HasValue || SummaryDate(detail.Ticket) >= suppressedDate.Value)
            && !IsRegressive(messages, evidence.GetValueOrDefault(detail.Ticket.Id)))
        {
            suppressed.Remove(detail.Ticket.Id);
        }
        if (!Record(detail, messages, true)) return;
        Save(active);
        if (UpdateUnread()) Changed?.Invoke();
    }

    public Task FlushAsync() => pendingSave;

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Reset();
        Changed = null;
        NewReply = null;
    }

    private async Task LoadAsync(Scope active, TaskCompletionSource completion)
    {
        var listLoaded = false;
        try
        {
            if (!IsCurrent(active)) return;
            if (!active.Restored)
            {
                var saved = await active.Saved;
                if (!IsCurrent(active)) return;
                MergeEvidence(evidence, saved);
                active.Restored = true;
            }
            var listed = await active.Client.SupportTicketsAsync(active.Session, active.Token);
            if (!IsCurrent(active)) return;
            listLoaded = true;

            // Sorting newest first before DistinctBy keeps the newest copy of a duplicated id;
            // tickets with no date sort last.
            var tickets = listed
                .OrderByDescending(SummaryDate)
                .ThenByDescending(ticket => ticket.Id)
                .DistinctBy(ticket => ticket.Id)
                .ToArray();
            // The dates seen on the first successful list mark replies that were already there, so
            // they raise no alert.
            var firstList = active.InitialTicketDates is null;
            active.InitialTicketDates ??= tickets.ToDictionary(ticket => ticket.Id, SummaryDate);

            var firstData = State != SupportTicketLoadState.Loaded
                || !Tickets.SequenceEqual(tickets);
            State = SupportTicketLoadState.Loaded;
            if (firstData) Tickets = Array.AsReadOnly(tickets);
            var unreadChanged = UpdateUnread();
            if (firstData || unreadChanged) Changed?.Invoke();

            if (IsCurrent(active)) await VerifyRepliesAsync(active, tickets, firstList);
        }
        catch (PanelException exception) when (exception.Kind == PanelErrorKind.SignInRequired)
        {
            if (IsCurrent(active)) Expire(active);
        }
        catch (Exception)
        {
            // A failure after the list loaded, during verification, does not count as a failed
            // refresh, and tickets already loaded stay shown.
            if (IsCurrent(active) && !listLoaded)
            {
                LastRefreshFailed = true;
                if (State != SupportTicketLoadState.Loaded) State = SupportTicketLoadState.Failed;
            }
        }
        finally
        {
            // If the scope was replaced during the load, only the task completes, so the new
            // scope's state is left alone.
            if (ReferenceEquals(scope, active))
            {
                active.Refresh = null;
                // One-shot timer: the next poll starts one interval after this one ends.
                if (IsCurrent(active)) active.Timer?.Change(interval, Timeout.InfiniteTimeSpan);
                IsRefreshing = false;
                completion.TrySetResult();
                Changed?.Invoke();
            }
            else
                completion.TrySetResult();
        }
    }

    private async Task VerifyRepliesAsync(Scope active, IReadOnlyList<PanelSupportTicket> tickets, bool firstList)
    {
        var unread = new List<PanelSupportTicket>();
        var undetermined = new List<PanelSupportTicket>();
        foreach (var ticket in tickets)
        {
            evidence.TryGetValue(ticket.Id, out var previous);
            var previousSummary = previous?.VerifiedSummary;
            var latestSummary = Summary.From(ticket);
            // A listed summary older than the verified one is a stale listing and is skipped.
            if (previousSummary?.Date is { } previousDate
                && latestSummary.Date is { } latestDate
                && latestDate < previousDate)
            {
                continue;
            }
            if ((ticket.LastReplyIsFromSupport || previousSummary is not null) && previousSummary != latestSummary)
            {
                unread.Add(ticket);
            }
            else if (ticket.Status == PanelSupportTicketStatus.Open && previous is not null)
            {
                undetermined.Add(ticket);
            }
        }

        // One slot is kept for undetermined tickets when any exist, so they are not starved. With
        // 6 unread and 2 undetermined, 3 unread and 1 undetermined are fetched; with 1 unread and
        // 5 undetermined, 1 and 3.
        var candidateLimit = undetermined.Count == 0 ? DetailLimit : DetailLimit - 1;
        // Never-attempted tickets (round 0) come first; OrderBy is stable, so ties keep the
        // newest-first list order.
        var candidates = ByOldestAttempt(unread).Take(candidateLimit).ToList();
        candidates.AddRange(ByOldestAttempt(undetermined).Take(DetailLimit - candidates.Count));
        if (candidates.Count == 0) return;

        verificationRound++;
        foreach (var ticket in candidates) lastAttempt[ticket.Id] = verificationRound;
        var verifications = candidates.Select(ticket => VerifyTicketAsync(active, ticket)).ToArray();
        await foreach (var completed in Task.WhenEach(verifications))
        {
            if (!IsCurrent(active)) return;
            var result = await completed;
            if (result.Expired)
            {
                Expire(active);
                return;
            }
            if (result.Detail is not null) HandleVerifiedReply(active, result.Listed, result.Detail, firstList);
        }
    }

    private IOrderedEnumerable<PanelSupportTicket> ByOldestAttempt(IEnumerable<PanelSupportTicket> tickets)
        => tickets.OrderBy(ticket => lastAttempt.GetValueOrDefault(ticket.Id));

    private static async Task<(PanelSupportTicket Listed, PanelSupportTicketDetail? Detail, bool Expired)> VerifyTicketAsync(
        Scope active,
        PanelSupportTicket listed)
    {
        try
        {
            return (listed, await active.Client.SupportTicketAsync(listed.Id, active.Session, active.Token).ConfigureAwait(false), false);
        }
        catch (PanelException exception) when (exception.Kind == PanelErrorKind.SignInRequired)
        {
            return (listed, null, true);
        }
        catch (Exception)
        {
            return (listed, null, false);
        }
    }

    private void HandleVerifiedReply(Scope active, PanelSupportTicket listed, PanelSupportTicketDetail detail, bool firstList)
    {
        if (!TryReadMessages(detail, listed.Id, out var messages)) return;
        evidence.TryGetValue(listed.Id, out var previous);
        var detailDate = SummaryDate(detail.Ticket);
        // A detail older than the listing or the verified summary, or with fewer messages than
        // recorded, is treated as stale and ignored. A comparison with a null date is false.
        if (IsRegressive(messages, previous)
            || detailDate is { } verifiedDate && (verifiedDate < SummaryDate(listed) || verifiedDate < previous?.VerifiedSummary?.Date))
        {
            return;
        }
        var latestSupport = messages.LatestSupport;
        // Non-null here because verification only runs after the first list has filled it;
        // removing the entry means the first-list date holds back only the first verified detail
        // of each ticket.
        var suppressed = active.InitialTicketDates!.Remove(listed.Id, out var suppressedDate);
        // No alert is raised from the first list, for a support reply not newer than the
        // first-list date, or for a message id not above every id already recorded.
        var newValidObservation = !firstList
            && latestSupport is not null
            && (!suppressed || latestSupport.CreatedAt > suppressedDate)
            && latestSupport.Id > (previous?.LatestMessageId ?? 0);
        var newReply = newValidObservation
            && latestSupport!.Id > (previous?.LatestSupportId ?? 0)
            && latestSupport.Id > (previous?.ReadThroughId ?? 0);
        if (!Record(detail, messages, false)) return;
        Save(active);
        if (UpdateUnread()) Changed?.Invoke();
        // Checked again after Record so an alert fires only if the ticket is still listed and
        // unread and its record still ends at this reply.
        if (newReply
            && IsCurrent(active)
            && IsUnread(listed.Id)
            && evidence.GetValueOrDefault(listed.Id) is { } updated
            && updated.LatestSupportId == latestSupport!.Id
            && updated.ReadThroughId < latestSupport.Id)
        {
            NewReply?.Invoke(active.Client, active.Session, detail.Ticket, latestSupport.Id);
        }
    }

    private static bool TryReadMessages(PanelSupportTicketDetail detail, int expectedId, out VerifiedMessages messages)
    {
        messages = default;
        // Details whose id does not match, or with a non-positive or duplicate message id, are
        // rejected. With messages 3 (user), 7 (support) and 9 (user), LatestSupport is 7 and
        // LastId is 9.
        if (expectedId <= 0 || detail.Ticket.Id != expectedId) return false;
        var ids = new HashSet<int>();
        var lastId = 0;
        PanelSupportTicketMessage? latestSupport = null;
        foreach (var message in detail.Messages)
        {
            if (message.Id <= 0 || !ids.Add(message.Id)) return false;
            lastId = Math.Max(lastId, message.Id);
            if (!message.IsFromCurrentUser && message.Id > (latestSupport?.Id ?? 0)) latestSupport = message;
        }
        // The summary says support replied last, but no support message is present, so the detail
        // is inconsistent.
        if (latestSupport is null && detail.Ticket.LastReplyIsFromSupport) return false;
        messages = new(latestSupport, lastId);
        return true;
    }

    private static bool IsRegressive(VerifiedMessages messages, Evidence? previous)
        => previous is not null
            && (messages.LastId < previous.LatestMessageId || (messages.LatestSupport?.Id ?? 0) < previous.LatestSupportId);

    private bool Record(PanelSupportTicketDetail detail, VerifiedMessages messages, bool markAsRead)
    {
        var id = detail.Ticket.Id;
        var previous = evidence.GetValueOrDefault(id) ?? new(0, 0, null, 0);
        var latestSupport = messages.LatestSupport?.Id ?? 0;
        var latestSummary = Summary.From(detail.Ticket);
        // The summary is replaced only when neither the support id nor the date goes back. Every
        // id only grows through Max.
        var replacesSummary = latestSupport >= previous.LatestSupportId
            && (latestSummary.Date ?? DateTimeOffset.MinValue) >= (previous.VerifiedSummary?.Date ?? DateTimeOffset.MinValue);

        var updated = new Evidence(
            Math.Max(previous.LatestSupportId, latestSupport),
            markAsRead ? Math.Max(previous.ReadThroughId, latestSupport) : previous.ReadThroughId,
            replacesSummary ? latestSummary : previous.VerifiedSummary,
            Math.Max(previous.LatestMessageId, messages.LastId));
        // False means nothing changed, so no save and no Changed follow.
        if (updated == previous) return false;
        evidence[id] = updated;
        return true;
    }

    private bool UpdateUnread()
    {
        // Only tickets in the current list can be unread.
        var current = Tickets.Where(ticket => evidence.GetValueOrDefault(ticket.Id)?.IsUnread == true)
            .Select(ticket => ticket.Id).ToHashSet();
        if (unread.SetEquals(current)) return false;
        unread.Clear();
        unread.UnionWith(current);
        return true;
    }

    /// <summary>
    /// An expired scope stays not current until Configure replaces it.
    /// </summary>
    private bool IsCurrent(Scope active) => ReferenceEquals(scope, active)
        && State != SupportTicketLoadState.Expired;

    private static bool SameOrigin(Uri first, Uri second)
        => first.IsAbsoluteUri && second.IsAbsoluteUri
            && Uri.Compare(first, second, UriComponents.SchemeAndServer, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;

    private void Expire(Scope active)
    {
        State = SupportTicketLoadState.Expired;
        Tickets = Array.Empty<PanelSupportTicket>();
        unread.Clear();
        LastRefreshFailed = false;
        active.Stop();
    }

    private void Reset()
    {
        var previous = scope;
        // The scope is cleared before disposal, so callbacks still posted from the old timer see
        // it as not current.
        scope = null;
        previous?.Dispose();
        State = SupportTicketLoadState.Idle;
        Tickets = Array.Empty<PanelSupportTicket>();
        unread.Clear();
        evidence.Clear();
        lastAttempt.Clear();
        verificationRound = 0;
        IsRefreshing = false;
        LastRefreshFailed = false;
    }

    private string CachePath(PanelClient client, AccountSession session)
    {
        var normalizedEmail = session.Email.Trim().ToLowerInvariant();
        // Lowercased and trimmed email plus origin, joined by NUL, are hashed so the file name is
        // fixed-length hex with no path characters.
        var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            client.GatewayOrigin.AbsoluteUri + "\0" + normalizedEmail)));
        return Path.Combine(directory, $"support-ticket-read-{identity}.json");
    }

    private static void MergeEvidence(Dictionary<int, Evidence> current, Dictionary<int, Evidence>? saved)
    {
        if (saved is null) return;
        foreach (var (id, cached) in saved)
        {
            // Entries breaking 0 <= ReadThroughId <= LatestSupportId, or with a negative message
            // id, are dropped.
            if (id <= 0 || cached is null || cached.ReadThroughId < 0
                || cached.ReadThroughId > cached.LatestSupportId || cached.LatestMessageId < 0) continue;
            if (!current.TryGetValue(id, out var existing))
            {
                current[id] = cached;
                continue;
            }
            var newerSummary = existing.LatestSupportId >= cached.LatestSupportId
                && (existing.VerifiedSummary?.Date ?? DateTimeOffset.MinValue) >= (cached.VerifiedSummary?.Date ?? DateTimeOffset.MinValue)
                ? existing.VerifiedSummary : cached.VerifiedSummary;
            current[id] = new(Math.Max(cached.LatestSupportId, existing.LatestSupportId), Math.Max(cached.ReadThroughId, existing.ReadThroughId), newerSummary, Math.Max(cached.LatestMessageId, existing.LatestMessageId));
        }
    }

    private void Save(Scope active)
    {
        var snapshot = new Dictionary<int, Evidence>(evidence);
        // A save made before the cache was restored merges the disk contents, so the write does
        // not lose them.
        var restoring = active.Restored ? null : active.Saved;
        var previous = pendingSave;
        // Saves are chained so writes to the file land in order.
        pendingSave = Task.Run(async () =>
        {
            await previous.ConfigureAwait(false);
            if (restoring is not null)
            {
                MergeEvidence(snapshot, await restoring.ConfigureAwait(false));
            }
            WriteCache(active.Path, snapshot);
        });
    }

    private static Dictionary<int, Evidence>? ReadCache(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // A file over the limit is treated as no cache.
            return stream.Length <= CacheByteLimit
                ? JsonSerializer.Deserialize<Dictionary<int, Evidence>>(stream)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void WriteCache(string path, Dictionary<int, Evidence> snapshot)
    {
        // Writing to a unique temporary file and moving it over keeps readers from seeing a
        // partial file; finally removes the temporary file if the move never happened.
        var temporary = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot);
            // An oversized snapshot is not written, and the existing file stays.
            if (bytes.Length > CacheByteLimit)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        finally
        {
            try { File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private sealed record Summary(DateTimeOffset? Date, bool IsClosed, bool LastReplyIsFromSupport)
    {
        public static Summary From(PanelSupportTicket ticket)
            => new(SummaryDate(ticket), ticket.Status == PanelSupportTicketStatus.Closed, ticket.LastReplyIsFromSupport);
    }

    private readonly record struct VerifiedMessages(PanelSupportTicketMessage? LatestSupport, int LastId);

    private sealed record Evidence(int LatestSupportId, int ReadThroughId, Summary? VerifiedSummary, int LatestMessageId = 0)
    {
        [JsonIgnore]
        public bool IsUnread => LatestSupportId > ReadThroughId;
    }

    private static DateTimeOffset? SummaryDate(PanelSupportTicket ticket)
        => ticket.UpdatedAt ?? ticket.CreatedAt;

    private sealed class Scope : IDisposable
    {
        private readonly CancellationTokenSource cancellation = new();

        public Scope(PanelClient client, AccountSession session, string path, Task<Dictionary<int, Evidence>?> saved)
        {
            Client = client;
            Session = session;
            Path = path;
            Saved = saved;
        }

        public PanelClient Client { get; }
        public AccountSession Session { get; }
        public string Path { get; }
        public Task<Dictionary<int, Evidence>?> Saved { get; }
        public CancellationToken Token => cancellation.Token;
        public Timer? Timer { get; set; }
        public Task? Refresh { get; set; }
        public bool Restored { get; set; }
        public Dictionary<int, DateTimeOffset?>? InitialTicketDates { get; set; }

        public bool Matches(PanelClient otherClient, AccountSession otherSession)
            => ReferenceEquals(Client, otherClient) && Session == otherSession;

        public void Stop()
        {
            Timer?.Dispose();
            Timer = null;
            cancellation.Cancel();
        }

        public void Dispose()
        {
            Stop();
            cancellation.Dispose();
        }
    }
}
