/*
 * Reads the update server's release description: the version offered and the size and SHA-256 of
 * its download, rejecting any value outside the accepted forms.
 */
using System.IO;

internal sealed class Release {
    internal static Release Read(string json) {
        Release release = ReleasePackage.Parse<Release>(json);
        if (release == null || release.schema != 1 || !ReleasePackage.IsVersion(release.version) ||
            !ReleasePackage.IsHash(release.sha256) || release.bytes < 1L ||
            release.bytes > ReleasePackage.MaxBytes) {
            throw new InvalidDataException("The update manifest is invalid.");
        }
        // Lowercase so later hash comparisons need not care about case.
        release.sha256 = release.sha256.ToLowerInvariant();
        return release;
    }

    public int schema { get; set; }
    public string version { get; set; }
    public string sha256 { get; set; }
    public long bytes { get; set; }
}
