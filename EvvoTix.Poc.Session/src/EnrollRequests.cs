using System.Text.Json;

namespace EvvoTix.Poc.Session;

// Unapproved devices requesting access wait in a small JSON file in the data directory, so the owner can
// approve or reject them.
//
// `enabled=false` (opt-in): unapproved devices get `Closed` and aren't even recorded. Only when that switch is
// flicked does the queue fill. One item per fingerprint (that device re-registering refreshes `last_seen`
// instead of stacking). TTL 1 hr, per-IP cap 3, queue cap 20. Creation order is the intent; a re-request does
// not reset `Created`. `Reject` just hides the item from Pending.
public sealed class EnrollRequests
{
    // What a request did to the queue: newly added (`New`), refreshed an existing item (`Pending`), not queued
    // because the owner hasn't opened the queue (`Closed`), not queued because the fingerprint is invalid or a
    // cap was hit (`Full`), or the item had been rejected (`Rejected` — it is removed, so the next attempt
    // queues anew).
    public enum Outcome
    {
        New,
        Pending,
        Closed,
        Full,
        Rejected,
    }

    // Unanswered requests would pile up and clutter the queue — the item silently disappears after this.
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// A full queue or per-IP cap only blocks new fingerprints; a device already queued can still
    /// refresh its item.
    /// </summary>
    public const int MaxPending = 20; // whole queue
    public const int MaxPerIp = 3; // per IP address

    private readonly string _dataDir;
    private readonly string _serverFingerprint;
    private readonly TimeProvider _clock;
    private readonly object _gate;

    public EnrollRequests(string dataDir, string serverFingerprint, TimeProvider? clock = null)
    {
        _dataDir = dataDir;
        _serverFingerprint = serverFingerprint;
        _clock = clock ?? TimeProvider.System;
        _gate = new object();
    }

    private string FilePath => Path.Combine(_dataDir, "enroll-requests.json");

    // `enabled=false` (opt-in): requests come in, nothing is recorded (`Closed`). The default is off as long as
    // `enroll-requests.json` does not exist.
    public bool Enabled
    {
        get { lock (_gate) { return Load().Enabled; } }
    }

    // Switching off also clears any items in the queue.
    public void SetEnabled(bool on)
    {
        lock (_gate)
        {
            var model = Load();
            Save(model with { Enabled = on, Items = on ? model.Items : new List<Item>() });
        }
    }

    public Outcome Request(string fingerprint, string name, string ip)
    {
        // Invalid fingerprints are never written into the queue.
        if (!GrantStore.ValidFingerprint(fingerprint))
            return Outcome.Full;
        // The time is read before taking the lock, so a call that waits on the gate is stamped
        // with its arrival time.
        var now = _clock.GetUtcNow();
        lock (_gate)
        {
            var model = Load();
            if (!model.Enabled)
                return Outcome.Closed; // nothing recorded

            // Expired items are dropped here and the next Save rewrites the file without them, so
            // the caps count only live items.
            var items = Live(model.Items, now);
            var i = items.FindIndex(x => x.Fingerprint == fingerprint);
            if (i >= 0)
            {
                if (items[i].Rejected)
                {
                    items.RemoveAt(i);
                    Save(model with { Items = items });
                    return Outcome.Rejected; // rejected earlier — removed, so the next attempt queues anew
                }

                // Created is kept, so a re-request neither extends the one-hour lifetime nor moves
                // the item forward in Pending order.
                items[i] = items[i] with { LastSeen = now, Ip = ip };
                Save(model with { Items = items });
                return Outcome.Pending;
            }

            // The per-IP count includes rejected items still in the file, so a rejected device
            // keeps using one of its IP's three slots until it asks again or expires.
            if (items.Count >= MaxPending || items.Count(x => x.Ip == ip) >= MaxPerIp)
                return Outcome.Full;

            var cleanName = ComputerName.Sanitize(name);
            // An item whose sanitized name comes out empty gets this fixed placeholder name.
            items.Add(new Item(fingerprint, cleanName.Length > 0 ? cleanName : "adsız", ip, now, now));
            Save(model with { Items = items });
            return Outcome.New;
        }
    }

    // Only the live, not rejected items, oldest first.
    public IReadOnlyList<Item> Pending()
    {
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            return Live(Load().Items, now).Where(x => !x.Rejected).OrderBy(x => x.Created).ToList();
        }
    }

    // Lookup by code or full fingerprint; only a unique match is removed from the queue and returned.
    public Item? Take(string codeOrFingerprint)
    {
        // The key is lowercased and stripped of spaces, so a code typed as shown or run together
        // both match; fingerprints are compared as stored.
        var key = codeOrFingerprint.Replace(" ", "", StringComparison.Ordinal).Trim().ToLowerInvariant();
        lock (_gate)
        {
            var model = Load();
            var items = Live(model.Items, _clock.GetUtcNow());
            var matches = items.Where(x => !x.Rejected && (x.Fingerprint == key
                || x.Code(_serverFingerprint).Replace(" ", "", StringComparison.Ordinal) == key)).ToList();
            // Zero or several matches (for example a code shared by two items) return null and
            // leave the file unchanged.
            if (matches.Count != 1)
                return null;
            items.Remove(matches[0]);
            Save(model with { Items = items });
            return matches[0];
        }
    }

    // When rejected the item stays in the file with Rejected=true; the device's next request removes it.
    public bool Reject(string codeOrFingerprint)
    {
        var key = codeOrFingerprint.Replace(" ", "", StringComparison.Ordinal).Trim().ToLowerInvariant();
        lock (_gate)
        {
            var model = Load();
            var items = Live(model.Items, _clock.GetUtcNow());
            // An already rejected item is not matched again, so rejecting twice returns false.
            var i = items.FindIndex(x => !x.Rejected && (x.Fingerprint == key
                || x.Code(_serverFingerprint).Replace(" ", "", StringComparison.Ordinal) == key));
            if (i < 0)
                return false;
            items[i] = items[i] with { Rejected = true };
            Save(model with { Items = items });
            return true;
        }
    }

    /// <summary>
    /// Age is counted from Created, not LastSeen: an item expires one hour after its first request,
    /// however often the device retries.
    /// </summary>
    private static List<Item> Live(List<Item> items, DateTimeOffset now) => items.Where(x => now - x.Created < Lifetime).ToList();

    private sealed record FileModel(bool Enabled, List<Item> Items);

    public sealed record Item(string Fingerprint, string Name, string Ip, DateTimeOffset Created, DateTimeOffset LastSeen, bool Rejected = false)
    {
        // The code the owner sees, computed with `Sas.Compute` from the server and device fingerprints.
        public string Code(string serverFingerprint) => Sas.Compute(serverFingerprint, Fingerprint);
    }

    private FileModel Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new(false, new()); // opt-in default
            var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(FilePath), Json.Options);
            // A file without an items array is read as an empty queue rather than null.
            return model is null ? new(false, new()) : model with { Items = model.Items ?? new() };
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A corrupt or unreadable file is read as disabled and empty; the next Save overwrites
            // it.
            return new(false, new());
        }
    }

    private void Save(FileModel m)
    {
        Directory.CreateDirectory(_dataDir);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(m, Json.Options));
        // Write to a temp file and move it over, so readers never see a partial file.
        File.Move(tmp, FilePath, overwrite: true);
    }
}
