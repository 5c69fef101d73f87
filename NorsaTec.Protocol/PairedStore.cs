using System.Text.Json;

namespace NorsaTec.Protocol;

/// <summary>One iPad this PC has agreed to talk to.</summary>
public sealed record PairedDevice(
    string ClientId,
    string ClientName,
    string Token,
    DateTime PairedAtUtc);

/// <summary>
/// The trusted side of pairing on the PC: the iPads that have been let in and
/// the token each one presents from then on.
///
/// It knows nothing about connections, so the "remembered devices" list can be
/// read whether or not a stream is running.
///
/// Tokens go to disk through the token protector, never as plain text.
/// </summary>
public sealed class PairedStore
{
    /// <summary>
    /// Stored names depend on this policy. Under another policy, old rows would load with empty ids
    /// and tokens and be skipped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;
    private readonly ITokenProtector _protector;
    private readonly Action<string> _log;

    private readonly object _gate = new();
    private readonly List<PairedDevice> _devices = new();

    public PairedStore(string path, ITokenProtector protector, Action<string>? log = null)
    {
        _path = path;
        _protector = protector;
        _log = log ?? (_ => { });

        // Runs in the constructor before the instance is shared, which is why it takes no lock.
        Load();
    }

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NorsaTec", "paired.json");

    public string FilePath => _path;

    /// <summary>Everyone remembered, newest first, for the devices list.</summary>
    public IReadOnlyList<PairedDevice> Devices()
    {
        // Returns a copy, so callers can enumerate it without holding the lock.
        lock (_gate) return _devices.OrderByDescending(device => device.PairedAtUtc).ToList();
    }

    public int Count { get { lock (_gate) return _devices.Count; } }

    public PairedDevice? Find(string clientId)
    {
        // Ids compare ordinally, so they are case-sensitive.
        lock (_gate) return _devices.FirstOrDefault(device => string.Equals(device.ClientId, clientId, StringComparison.Ordinal));
    }

    /// <summary>Makes a new long-lived token, issued only to an iPad that proved the 4-digit code.</summary>
    public static string NewToken()
    {
        // 32 random bytes become 64 lowercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }

    /// <summary>Remembers, or refreshes, an iPad. The same ClientId pairing twice replaces its token.</summary>
    public PairedDevice Upsert(string clientId, string clientName, string token, DateTime? pairedAtUtc = null)
    {
        var device = new PairedDevice(clientId, clientName, token, pairedAtUtc ?? DateTime.UtcNow);
        lock (_gate)
        {
            // Removing first keeps one entry per ClientId. If the save throws, the list in memory
            // already holds the change.
            _devices.RemoveAll(existing => string.Equals(existing.ClientId, clientId, StringComparison.Ordinal));
            _devices.Add(device);
            SaveUnlocked();
        }
        return device;
    }

    /// <summary>Forgets an iPad. It will be asked for the 4-digit code again next time.</summary>
    public bool Forget(string clientId)
    {
        lock (_gate)
        {
            bool removed = _devices.RemoveAll(device => string.Equals(device.ClientId, clientId, StringComparison.Ordinal)) > 0;
            if (removed) SaveUnlocked();
            return removed;
        }
    }

    /// <summary>Forgets every iPad at once.</summary>
    public int ForgetAll()
    {
        lock (_gate)
        {
            int count = _devices.Count;
            _devices.Clear();
            // Saves even when the list was already empty, leaving an empty file.
            SaveUnlocked();
            return count;
        }
    }

    /// <summary>
    /// Pulls in pairings recorded elsewhere, so an existing iPad keeps
    /// connecting without being asked for a code. Entries without an id or a
    /// token, or already remembered, are skipped; a missing name becomes "iPad".
    /// </summary>
    public int Import(IEnumerable<(string ClientId, string ClientName, string Token)> legacy)
    {
        int imported = 0;
        lock (_gate)
        {
            foreach (var (clientId, clientName, token) in legacy)
            {
                if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(token)) continue;
                // Repeats within the imported list are skipped too, because the first one has
                // already been added.
                if (_devices.Any(device => string.Equals(device.ClientId, clientId, StringComparison.Ordinal))) continue;

                _devices.Add(new PairedDevice(clientId, string.IsNullOrWhiteSpace(clientName) ? "iPad" : clientName, token, DateTime.UtcNow));
                imported++;
            }
            // One save for the whole batch, and none when nothing was added.
            if (imported > 0) SaveUnlocked();
        }
        return imported;
    }

    // ----------------------------------------------------------- persistence

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;

            var rows = JsonSerializer.Deserialize<List<Row>>(File.ReadAllText(_path), Json) ?? new();
            foreach (var row in rows)
            {
                // Rows dropped here are not written back, so the next save removes them from the
                // file.
                if (string.IsNullOrWhiteSpace(row.ClientId) || string.IsNullOrWhiteSpace(row.TokenProtected)) continue;

                try
                {
                    string token = System.Text.Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(row.TokenProtected)));
                    // A token that unlocks to empty text is dropped without a log line.
                    if (token.Length > 0) _devices.Add(new PairedDevice(row.ClientId, row.ClientName, token, row.PairedAtUtc));
                }
                catch (Exception ex)
                {
                    // One iPad's token failing to unlock must not throw away the rest.
                    _log("A remembered iPad (" + row.ClientName + ") could not be unlocked and was dropped: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // Reaching here leaves nobody remembered, and the next save overwrites the file.
            _log("The remembered iPads could not be read: " + ex.Message);
        }
    }

    /// <summary>
    /// Callers must hold _gate. Every token is protected again on each save.
    /// </summary>
    private void SaveUnlocked()
    {
        var rows = _devices.Select(device => new Row
        {
            ClientId = device.ClientId,
            ClientName = device.ClientName,
            TokenProtected = Convert.ToBase64String(_protector.Protect(System.Text.Encoding.UTF8.GetBytes(device.Token))),
            PairedAtUtc = device.PairedAtUtc,
        }).ToList();

        string? folder = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

        // Written to a neighbour first and moved over: a crash mid-write must
        // not leave a half-written list that forgets everyone on next launch.
        string temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(rows, Json));
        File.Move(temp, _path, overwrite: true);
    }

    /// <summary>
    /// Empty defaults mean a row missing its id or token loads as empty and is skipped.
    /// </summary>
    private sealed class Row
    {
        public string ClientId { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string TokenProtected { get; set; } = "";
        public DateTime PairedAtUtc { get; set; }
    }
}

/// <summary>
/// Decides each pair attempt: a remembered token, or the current 4-digit code
/// guarded by the lockout. Kept apart so the decision can be tested without
/// standing up sockets.
/// </summary>
public sealed class PairingAuthority
{
    private readonly Func<string> _code;
    private readonly PairedStore _store;
    private readonly PairingLockout _lockout;

    public PairingAuthority(Func<string> currentCode, PairedStore store, PairingLockout? lockout = null)
    {
        _code = currentCode;
        _store = store;
        _lockout = lockout ?? new PairingLockout();
    }

    /// <summary>Fires after a new iPad is remembered.</summary>
    public event Action? Paired;

    public PairDecision Decide(PairAttempt attempt)
    {
        // Checked first, so while locked even a correct code or token is refused.
        var waiting = _lockout.Remaining();
        if (waiting > TimeSpan.Zero)
        {
            return PairDecision.Reject(PairRejectReason.Locked, PairingLockout.Message(waiting));
        }

        if (attempt.Method == PairMethod.Token)
        {
            // A wrong token does not count towards the lockout: a token is
            // long and random, so it cannot be guessed.
            var known = _store.Find(attempt.ClientId);
            if (known is not null && PairingCode.Matches(known.Token, attempt.Secret))
            {
                return PairDecision.Accept(known.Token);
            }
            return PairDecision.Reject(PairRejectReason.BadToken, "This iPad needs to pair again.");
        }

        // A current code that is not four digits rejects every attempt and counts as a failure.
        if (!PairingCode.IsValid(_code()) || !PairingCode.Matches(_code(), attempt.Secret))
        {
            // The failure that reaches the limit reports the lock at once, not a wrong code.
            _lockout.Failure();
            var nowWaiting = _lockout.Remaining();
            return nowWaiting > TimeSpan.Zero
                ? PairDecision.Reject(PairRejectReason.Locked, PairingLockout.Message(nowWaiting))
                : PairDecision.Reject(PairRejectReason.BadPin, "That code doesn't match CydaZa Cam.");
        }

        _lockout.Success();
        // Every code pairing issues a fresh token that replaces any the iPad held before.
        string token = PairedStore.NewToken();
        _store.Upsert(attempt.ClientId, attempt.ClientName, token);
        Paired?.Invoke();
        return PairDecision.Accept(token);
    }
}
