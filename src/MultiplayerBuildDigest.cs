/*
 * Produces a SHA-256 fingerprint of a runtime package. It hashes a fixed identity tag, then the
 * sorted inventory strings, then each file's path and the SHA-256 of its contents, taking files in
 * ordinal path order. The identity builder also uses PortablePath to canonicalize relative paths.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ThorFjordValidation;

internal static class MultiplayerBuildDigest {
    /// <summary>
    /// Reads the public static DistributionVersion field by reflection and throws unless it holds a
    /// non-blank string.
    /// </summary>
    internal static string DistributionVersion(Type constants) =>
        constants.GetField("DistributionVersion", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is string value && !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new InvalidOperationException("The loaded SMAPI distribution version is unavailable; multiplayer build verification cannot continue.");

    /// <summary>
    /// Open is deferred, so each file stream is opened only when it is hashed and is disposed right
    /// after.
    /// </summary>
    internal sealed record Input(string Path, Func<Stream> Open);

    internal static string Compute(IEnumerable<Input> inputs, IEnumerable<string> inventory) {
        var ordered = inputs.OrderBy(input => input.Path, StringComparer.Ordinal).ToArray();
        if (ordered.Length == 0)
            throw new InvalidOperationException("The runtime ZIP file inventory is empty.");
        // Sorting is ordinal but the duplicate check ignores case, so A.dll and a.dll are rejected
        // together.
        if (ordered.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != ordered.Length)
            throw new InvalidOperationException("Duplicate or case-colliding runtime package paths cannot be fingerprinted.");

        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each string is written as a four-byte little-endian byte count followed by its UTF-8
        // bytes, so "ab","c" and "a","bc" hash differently; "mod" becomes 03 00 00 00 followed by
        // its three bytes.
        void Add(string text) {
            var bytes = Encoding.UTF8.GetBytes(text);
            Span<byte> count = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(count, bytes.Length);
            digest.AppendData(count);
            digest.AppendData(bytes);
        }

        Add("ThorFjord.Multiplayer.PackageIdentity.v1");
        foreach (var value in inventory.OrderBy(value => value, StringComparer.Ordinal)) {
            Add("mod");
            Add(value);
        }
        foreach (var file in ordered) {
            if (PortablePath(file.Path) != file.Path)
                throw new InvalidOperationException("Runtime inventory paths must use canonical forward slashes.");
            Add("file");
            Add(file.Path);
            // File contents enter as their raw 32-byte SHA-256, with no length prefix because that
            // size is fixed.
            using (var stream = file.Open() ?? throw new InvalidOperationException("The package reader returned no data for " + file.Path))
            using (var fileDigest = SHA256.Create())
                digest.AppendData(fileDigest.ComputeHash(stream));
        }
        return Convert.ToHexString(digest.GetHashAndReset());
    }

    internal static string PortablePath(string relative) {
        var path = relative.Replace(Path.DirectorySeparatorChar, '/');
        // Rejects blank or rooted paths, paths that still contain a backslash, and any empty, dot
        // or dot-dot segment: a/b passes, while a//b, ./a and a/../b throw.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(relative) || path.Contains('\\') || path.Split('/').Any(part => part is "" or "." or ".."))
            throw new InvalidOperationException("A runtime package path escaped the ZIP inventory or is not portable.");
        return path;
    }
}
