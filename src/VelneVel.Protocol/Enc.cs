/*
 * Provides static helpers for hex, Base64, Base64Url and UTF-8 conversion, SHA-256 hashing,
 * length-aware constant-time comparison, byte-array concatenation and a second-precision UTC
 * timestamp format. The two Base64 decoders return null on bad input, while FromHex and
 * ParseIso8601 throw FormatException. Iso8601 and ParseIso8601 share one exact format string, so a
 * written timestamp parses back to the same second.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using static System.Buffer;

namespace VelneVel.Protocol;

public static class Enc
{
    /// <summary>
    /// No byte-order mark is emitted, and throwOnInvalidBytes makes Utf8String throw on malformed
    /// sequences instead of substituting replacement characters.
    /// </summary>
    public static readonly UTF8Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    public static string Hex(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(data);
    public static byte[] FromHex(string hex) { if (hex.Length % 2 != 0) throw new FormatException("odd hex length"); return Convert.FromHexString(hex); }
    public static byte[] Utf8Bytes(string value) => Utf8.GetBytes(value);
    public static string Utf8String(ReadOnlySpan<byte> data) => Utf8.GetString(data);
    public static string Base64(ReadOnlySpan<byte> data) => Convert.ToBase64String(data);
    public static byte[]? FromBase64(string value)
    {
        if (value == null || value.Length % 4 != 0) return null;
        // Only the standard alphabet and padding pass this check, so whitespace is rejected here
        // rather than silently skipped by the library decoder.
        foreach (char c in value) if (!(char.IsAsciiLetterOrDigit(c) || c=='+' || c=='/' || c=='=')) return null;
        try { return Convert.FromBase64String(value); } catch (FormatException) { return null; }
    }
    public static string Base64Url(ReadOnlySpan<byte> data) => Convert.ToBase64String(data).Replace('+','-').Replace('/','_').TrimEnd('=');
    public static byte[]? FromBase64Url(string value)
    {
        value = value.Trim();
        if (value.Length == 0) return null;
        foreach (char c in value) if (!(char.IsAsciiLetterOrDigit(c) || c=='-' || c=='_')) return null;
        // A remainder of 1 cannot come from any byte count, so it is refused. Otherwise padding is
        // restored: for example, length 6 gives remainder 2, and "==" is appended to reach 8.
        int rem = value.Length % 4; if (rem == 1) return null;
        string n = value.Replace('-', '+').Replace('_', '/') + (rem == 0 ? "" : new string('=', 4 - rem));
        try { return Convert.FromBase64String(n); } catch (FormatException) { return null; }
    }
    public static byte[] Sha256(ReadOnlySpan<byte> data) => SHA256.HashData(data);
    public static string Sha256Hex(ReadOnlySpan<byte> data) => Hex(SHA256.HashData(data));
    /// <summary>
    /// Unequal lengths return false without reaching the constant-time comparison, so only the
    /// length can affect timing.
    /// </summary>
    public static bool FixedTimeEquals(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) => a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    public static byte[] Concat(params byte[][] parts)
    {
        int length = 0; foreach (var p in parts) length += p.Length;
        byte[] output = new byte[length]; int offset = 0;
        foreach (var p in parts) { BlockCopy(p, 0, output, offset, p.Length); offset += p.Length; }
        return output;
    }
    /// <summary>
    /// Converts to UTC first and drops fractional seconds, so the output always ends in a literal
    /// 'Z'.
    /// </summary>
    public static string Iso8601(DateTimeOffset value) => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    public static DateTimeOffset ParseIso8601(string value)
    {
        if (!DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var date)) throw new FormatException("date is not ISO 8601 without fractional seconds");
        return date;
    }
}
