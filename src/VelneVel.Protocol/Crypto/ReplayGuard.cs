/*
 * Decides whether a device's request nonce may be accepted, keeping per-device sets of recently
 * seen nonces in memory and, when a path is given, a file with the newest (timestamp, sequence)
 * pair per device. Register checks the floor loaded from that file, then purges expired nonces and
 * records the new one, and Persist rewrites the file. After a restart, requests at or below a
 * stored pair are rejected while that pair is within the clock-skew window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VelneVel.Protocol.Crypto;

public sealed class ReplayGuard
{
    private int maximumNoncesPerDevice;
    /// <summary>
    /// Device ID to nonce string to the Unix second after which the nonce may be purged; each inner
    /// dictionary is locked separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, long>> _byDevice = new();
    private readonly string? _path;
    /// <summary>
    /// Only read after construction; _newest starts as a separate copy and is what Persist advances
    /// and writes.
    /// </summary>
    private readonly Dictionary<string, (long Ts, ulong Seq)> _floors;
    private readonly Dictionary<string, (long Ts, ulong Seq)> _newest;
    private readonly object _persistLock = new();

    public ReplayGuard(int maximumNoncesPerDevice = 100_000, string? persistencePath = null)
    {
        this.maximumNoncesPerDevice = maximumNoncesPerDevice;
        _path = persistencePath;
        _floors = Load(persistencePath);
        _newest = new(Load(persistencePath));
    }

    public bool Register(string deviceID, long timestamp, ulong sequence,
        byte[] digest, DateTimeOffset now)
    {
        var nonce = timestamp.ToString(CultureInfo.InvariantCulture) + ":"
            + sequence.ToString(CultureInfo.InvariantCulture) + ":" + Enc.Hex(digest);
        var nowSeconds = now.ToUnixTimeSeconds();
        if (_path != null)
        {
            lock (_persistLock)
            {
                // Tuples compare timestamp, then sequence: with a floor of (1000, 5), both (1000,
                // 5) and (999, 9) are rejected while (1000, 6) passes.
                if (_floors.TryGetValue(deviceID, out var f) && f.Ts + PairedRequestAuth.AllowedClockSkewSeconds >= nowSeconds
                    && (timestamp, sequence).CompareTo(f) <= 0) return false;
            }
        }
        var set = _byDevice.GetOrAdd(deviceID, _ => new());
        lock (set)
        {
            // Expired nonces go before the duplicate and capacity checks, so a full set accepts
            // again once entries age out.
            foreach (var key in set.Where(e => e.Value < nowSeconds).Select(e => e.Key).ToList())
                set.Remove(key);
            if (set.ContainsKey(nonce) || set.Count >= maximumNoncesPerDevice) return false;
            set[nonce] = timestamp + PairedRequestAuth.AllowedClockSkewSeconds;
        }
        if (_path != null) Persist(deviceID, timestamp, sequence, nowSeconds);
        return true;
    }

    private void Persist(string deviceID, long timestamp, ulong sequence, long nowSeconds)
    {
        lock (_persistLock)
        {
            // Only a strictly newer pair advances the stored value, so out-of-order requests never
            // lower it.
            if (_newest.TryGetValue(deviceID, out var prev)
                && (timestamp, sequence).CompareTo(prev) <= 0) return;
            _newest[deviceID] = (timestamp, sequence);
            foreach (var key in _newest.Where(e => e.Value.Ts + 600 < nowSeconds)
                .Select(e => e.Key).ToList()) _newest.Remove(key);
            // Each line holds the Base64 device ID, timestamp and sequence, separated by spaces.
            var body = string.Concat(_newest.Select(e =>
                Enc.Base64(Enc.Utf8Bytes(e.Key)) + " "
                + e.Value.Ts.ToString(CultureInfo.InvariantCulture) + " "
                + e.Value.Seq.ToString(CultureInfo.InvariantCulture) + "\n"));
            // Written under a unique temp name, restricted to owner read/write outside Windows,
            // then moved over the target.
            var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, body);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(tmp,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite);
                File.Move(tmp, _path!, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                try { File.Delete(tmp); } catch (Exception e2)
                when (e2 is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private static Dictionary<string, (long Ts, ulong Seq)> Load(string? path)
    {
        var result = new Dictionary<string, (long Ts, ulong Seq)>(StringComparer.Ordinal);
        if (path == null) return result;
        try
        {
            if (!File.Exists(path)) return result;
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split(' ');
                // Malformed lines are skipped, and a later line for the same device overwrites an
                // earlier one.
                if (parts.Length != 3) continue;
                var bytes = Enc.FromBase64(parts[0]);
                if (bytes == null) continue;
                if (long.TryParse(parts[1], NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out var ts)
                    && ulong.TryParse(parts[2], NumberStyles.None,
                        CultureInfo.InvariantCulture, out var seq))
                    result[Encoding.UTF8.GetString(bytes)] = (ts, seq);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return result;
    }
}
