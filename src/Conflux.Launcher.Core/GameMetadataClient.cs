/*
 * Fetches a game index, follows it to a release manifest, and checks both before returning the
 * manifest. CheckAsync reads the index, takes the release version from the manifest path,
 * downloads the manifest through the same size-bounded reader, and compares its SHA-256 with the
 * index before parsing it. Validate then checks the archive path, lengths and hashes, and requires
 * a file list whose paths are unique and usable as Windows names, where no path is both a file and
 * a directory, and whose lengths add up to the uncompressed length.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace Conflux.Launcher
{
    public sealed class GameMetadataClient
    {
        OriginHttpClient http; public GameMetadataClient(OriginHttpClient http) => this.http = http;
        public async Task<GameManifest> CheckAsync(CancellationToken cancellationToken)
        {
            using var document = GameMetadataJson.Parse(await ReadBoundedAsync("/game/index.json", cancellationToken).ConfigureAwait(false));
            var index = GameMetadataJson.Read(document.RootElement, LauncherJson.Default.GameIndex, "manifestPath", "manifestSha256");
            if (!GameMetadataJson.ValidHash(index.ManifestSha256)) throw new InvalidDataException("Invalid manifest SHA256.");
            if (index.ManifestPath == null || !index.ManifestPath.StartsWith("/game/releases/", StringComparison.Ordinal) || !index.ManifestPath.EndsWith("/manifest.json", StringComparison.Ordinal)) throw new InvalidDataException("Invalid manifest path.");
            // For "/game/releases/1.2.0/manifest.json" the slice between prefix and suffix gives
            // "1.2.0".
            string version = index.ManifestPath["/game/releases/".Length..^"/manifest.json".Length];
            if (!GameMetadataJson.ValidVersion(version)) throw new InvalidDataException("Invalid release version.");
            http.Resolve(index.ManifestPath);
            byte[] manifestBytes = await ReadBoundedAsync(index.ManifestPath, cancellationToken).ConfigureAwait(false);
            // Convert.ToHexString gives uppercase hex, so the comparison ignores case to accept a
            // lowercase hash in the index.
            if (!Convert.ToHexString(SHA256.HashData(manifestBytes)).Equals(index.ManifestSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Manifest SHA256 does not match.");
            using var manifestDocument = GameMetadataJson.Parse(manifestBytes); var manifest = GameMetadataJson.Read(manifestDocument.RootElement, LauncherJson.Default.GameManifest, "version", "minimumLauncherVersion", "archivePath", "archiveLength", "archiveSha256", "uncompressedLength", "files"); Validate(manifest, version);
            // Each files entry is passed to Read with its property names and the result is thrown
            // away, so only whether Read throws matters here.
            foreach (var item in manifestDocument.RootElement.GetProperty("files").EnumerateArray()) _ = GameMetadataJson.Read(item, LauncherJson.Default.GameFile, "path", "length", "sha256");
            return manifest;
        }
        async Task<byte[]> ReadBoundedAsync(string path, CancellationToken cancellationToken)
        {
            using var response = await http.GetAsync(path, cancellationToken).ConfigureAwait(false);
            // A declared length over the limit is rejected before reading; without that header
            // only the loop below enforces the limit.
            if (response.Content.Headers.ContentLength is > GameMetadataJson.MaximumBytes) throw new InvalidDataException("Metadata exceeds the 1 MiB limit.");
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var output = new MemoryStream(); var buffer = new byte[8192];
            // Each read asks for at most one byte past the limit, so an oversized body stops after
            // MaximumBytes + 1 bytes and throws instead of being buffered further.
            while (true) { int read = await input.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, checked(GameMetadataJson.MaximumBytes + 1 - (int)output.Length))), cancellationToken).ConfigureAwait(false); if (read == 0) return output.ToArray(); output.Write(buffer, 0, read); if (output.Length > GameMetadataJson.MaximumBytes) throw new InvalidDataException("Metadata exceeds the 1 MiB limit."); }
        }
        /// <summary>
        /// The public overload checks the manifest against its own Version, while CheckAsync passes
        /// the version taken from the index path.
        /// </summary>
        public static void Validate(GameManifest manifest) => Validate(manifest, manifest.Version);
        static void Validate(GameManifest manifest, string version)
        {
            if (!GameMetadataJson.ValidVersion(version) || manifest.Version != version || !GameMetadataJson.ValidVersion(manifest.MinimumLauncherVersion) || manifest.ArchivePath != $"/game/releases/{version}/Dalrerix-v{version}.zip" || manifest.ArchiveLength <= 0 || manifest.UncompressedLength <= 0 || !GameMetadataJson.ValidHash(manifest.ArchiveSha256) || manifest.Files == null || manifest.Files.Count == 0) throw new InvalidDataException("Invalid game manifest.");
            var paths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            // The set ignores case, so "Data/a.bin" and "data/A.bin" count as duplicates; the
            // checked sum turns a long overflow into InvalidDataException.
            foreach (var file in manifest.Files) { if (file == null || !ValidFilePath(file.Path) || file.Length < 0 || !GameMetadataJson.ValidHash(file.Sha256) || !paths.Add(file.Path)) throw new InvalidDataException("Invalid or conflicting game file."); try { checked { total += file.Length; } } catch (OverflowException exception) { throw new InvalidDataException("Game length overflow.", exception); } }
            // Every prefix before a slash is looked up, so "a" together with "a/b.txt" is rejected
            // as a file that would also need to be a directory.
            foreach (var path in paths) { int slash = path.IndexOf('/'); while (slash >= 0) { if (paths.Contains(path[..slash])) throw new InvalidDataException("Conflicting game file and directory."); slash = path.IndexOf('/', slash + 1); } }
            if (total != manifest.UncompressedLength) throw new InvalidDataException("Game file lengths do not match the manifest.");
        }
        static bool ValidFilePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 32767) return false;
            // The stem before the first dot is tested, so "con.txt" and "Lpt1.log" fail along with
            // bare reserved names.
            foreach (var name in path.Split('/')) { if (name.Length == 0 || name.Length > 255 || name is "." or ".." || name.EndsWith(' ') || name.EndsWith('.') || name.Any(c => c < ' ' || "<>:\"\\|?*".Contains(c)) || Regex.IsMatch(name.Split('.')[0], @"\A(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)) return false; }
            return true;
        }
    }
}
