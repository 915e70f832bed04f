/*
 * Checks and unpacks a downloaded game archive. Extract accepts only a fixed set of file names,
 * each at most once, and copies each one with an exact length check. It then calls Verify, which
 * reads the archive's own manifest and requires the folder to hold exactly the listed files, each
 * matching its listed length and SHA-256. Parse, IsHash and IsVersion are the shared JSON and
 * format checks, and Release uses them too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class ReleasePackage {
    private static readonly string[] Required = {
        "BitCity.exe",
        "BitCity.pck",
        "engine-licenses.txt",
        "THIRD_PARTY_NOTICES.md"
    };

    /// <summary>
    /// The manifest may be present in the archive but must not list itself; Verify enforces that.
    /// </summary>
    private static readonly string[] Allowed = Required
        .Concat(new[] { "BitCitySaveVerifier.exe", Manifest })
        .ToArray();

    /// <summary>
    /// 2 GiB (2^31 bytes): the upper bound for one file and for a whole archive.
    /// </summary>
    internal const long MaxBytes = 2147483648L;
    /// <summary>
    /// 64 KiB: the largest accepted JSON text, also used as the copy buffer size.
    /// </summary>
    internal const int MaxJson = 65536;
    internal const string Manifest = "build-manifest.json";
    internal const string Executable = "BitCity.exe";

    internal static T Parse<T>(string json) {
        return new JavaScriptSerializer { MaxJsonLength = MaxJson, RecursionLimit = 16 }.Deserialize<T>(json);
    }

    internal static bool IsHash(string value) {
        // Exactly 64 hex digits in either case; \A and \z stop a trailing newline from passing.
        return value != null && Regex.IsMatch(value, @"\A[0-9a-fA-F]{64}\z");
    }

    internal static bool IsVersion(string value) {
        // Three dot-separated numbers with an optional leading v, such as "v1.2.3", and at most 32
        // characters in total; "1.2" is rejected.
        return value != null &&
            Regex.IsMatch(value, @"\Av?[0-9]+\.[0-9]+\.[0-9]+\z") &&
            value.Length <= 32;
    }

    internal static string Hash(string path) {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    internal static void Verify(string directory) {
        string manifestPath = Path.Combine(directory, Manifest);
        FileInfo manifestInfo = new FileInfo(manifestPath);
        // The size is checked before the file is read, so a huge manifest is never loaded.
        if (manifestInfo.Length > MaxJson)
            throw new InvalidDataException("The Windows Player manifest is too large.");
        PlayerManifest manifest = Parse<PlayerManifest>(File.ReadAllText(manifestPath));
        if (manifest == null || manifest.flavor != "Player" || manifest.files == null ||
            manifest.files.Any(file => file == null || file.file == Manifest ||
                !Allowed.Contains(file.file) || !IsHash(file.sha256) || file.bytes < 1L ||
                file.bytes > MaxBytes)) {
            throw new InvalidDataException("The archive is not a Windows Player export.");
        }
        string[] names = manifest.files.Select(file => file.file).ToArray();
        // Names must be unique, and every required file must be listed.
        if (names.Distinct().Count() != names.Length || Required.Except(names).Any())
            throw new InvalidDataException("The Windows Player manifest has unexpected files.");

        HashSet<string> entries = new HashSet<string>(
            Directory.GetFileSystemEntries(directory).Select(Path.GetFileName));
        // The folder must hold exactly the listed files plus the manifest; any extra file or
        // subfolder fails verification.
        if (!entries.SetEquals(names.Concat(new[] { Manifest })))
            throw new InvalidDataException("The Windows Player manifest has unexpected files.");

        foreach (PlayerFile file in manifest.files) {
            string path = Path.Combine(directory, file.file);
            FileInfo info = new FileInfo(path);
            if (info.Length != file.bytes || !Hash(path).Equals(
                file.sha256, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("File verification failed for " + file.file + ".");
            }
        }
    }

    internal static void Extract(string archivePath, string destination) {
        using (FileStream input = File.OpenRead(archivePath))
        using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read)) {
            HashSet<string> seen = new HashSet<string>();
            long remaining = MaxBytes;
            foreach (ZipArchiveEntry entry in archive.Entries) {
                // FullName must equal an allowed name exactly, so entries inside folders are
                // rejected. The declared sizes together may not exceed 2 GiB: after a 1.5 GiB
                // entry, a 0.6 GiB entry fails.
                if (!Allowed.Contains(entry.FullName) || !seen.Add(entry.FullName) ||
                    entry.Length > remaining ||
                    (entry.FullName == Manifest && entry.Length > MaxJson)) {
                    throw new InvalidDataException("The game archive contains an unexpected entry.");
                }
                using (Stream source = entry.Open())
                using (FileStream output = File.Open(
                    Path.Combine(destination, entry.FullName), FileMode.CreateNew)) {
                    // Copy enforces the entry's declared length, so an entry cannot write more
                    // than it declared.
                    Copy(source, output, entry.Length, null);
                }
                remaining -= entry.Length;
            }
        }
        // The files are written first and only then checked against the manifest they came with.
        Verify(destination);
    }

    internal static void Copy(
        Stream input, Stream output, long bytes, Action<long> progress) {
        byte[] buffer = new byte[MaxJson];
        long total = 0L;
        int count;
        // The limit is checked before each chunk is written. With 100000 bytes expected, the
        // second 65536-byte read brings the total to 131072 and throws before writing. The
        // progress callback receives the running total.
        while ((count = input.Read(buffer, 0, buffer.Length)) != 0) {
            total += count;
            if (total > bytes)
                throw new InvalidDataException("The file exceeded its expected size.");
            output.Write(buffer, 0, count);
            if (progress != null)
                progress(total);
        }
        // Shorter input also fails; zero bytes expected from empty input passes.
        if (total != bytes)
            throw new InvalidDataException("The file ended before its expected size.");
    }

    public sealed class PlayerManifest {
        public string flavor { get; set; }
        public PlayerFile[] files { get; set; }
    }

    public sealed class PlayerFile {
        public string file { get; set; }
        public string sha256 { get; set; }
        public long bytes { get; set; }
    }
}
