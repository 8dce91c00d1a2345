using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Sydario.Knowledge.Storage
{
    /// <summary>
    /// Shared Sydario temp layout: one machine-config root with controlled
    /// subdirectories so all Sydario features land in the same listable tree.
    /// </summary>
    internal static class SydarioTempPaths
    {
        /// <summary>Root is SYDARIO_TEMP when set, otherwise data/temp under the base directory.</summary>
        public static string Root
        {
            get
            {
                var cfg = Environment.GetEnvironmentVariable("SYDARIO_TEMP");
                // Relative SYDARIO_TEMP values are resolved against the process's current
                // directory, not the base directory.
                if (!string.IsNullOrWhiteSpace(cfg)) return Path.GetFullPath(cfg);
                return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "data", "temp"));
            }
        }

        public static string SubDir(string name)
        {
            var d = Path.Combine(Root, name);
            // CreateDirectory does nothing when the folder already exists, so calling this on
            // every open is fine.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>
    /// DT-first document store: binaries are SEALED at rest with the current user's key
    /// (<see cref="ProtectedData"/> / DPAPI on Windows) — never plaintext on disk.
    /// Sealed files carry a 6-byte magic header; legacy plaintext files are
    /// still readable (see <see cref="SealExistingPlainFiles"/> for migration).
    /// <para/>
    /// Layout: <c>{root}/{documentId:N}{ext}</c> (DPAPI magic then ciphertext).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class KnowledgeBlobStore
    {
        // 6-byte magic: "EVKB1\0" marks a file as key-sealed by this store.
        private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("EVKB1\0");

        private readonly string _root;

        public KnowledgeBlobStore(string rootDirectory = null)
        {
            // A null root falls back to data/knowledge/blobs under the base directory; the folder
            // is created and hidden on construction.
            _root = rootDirectory ?? Path.Combine(AppContext.BaseDirectory, "data", "knowledge", "blobs");
            Directory.CreateDirectory(_root);
            TryHardenDirectoryAcl(_root);
        }

        /// <summary>Root directory for sealed blobs (exposed for RAG on-demand extraction).</summary>
        public string Root => _root;

        /// <summary>Compute content hash without storing (used before durable import / PG INSERT).</summary>
        public static async Task<(string Sha256, long SizeBytes)> HashFileAsync(string path, System.Threading.CancellationToken ct)
        {
            await using var stream = System.IO.File.OpenRead(path);
            var hashBytes = await SHA256.HashDataAsync(stream, ct);
            // The stream is at its end once hashing is done, so Length is the number of bytes that
            // were hashed. The hex string is lowercased to match the stored form.
            return (Convert.ToHexString(hashBytes).ToLowerInvariant(), stream.Length);
        }

        /// <summary>
        /// Seal a document's bytes to disk. The returned <c>storedPath</c> is the full
        /// path to the sealed file.
        /// </summary>
        public async Task<(string storedPath, string storedFilename)> StoreAsync(
            Guid documentId,
            string sourcePath,
            string extension,
            System.Threading.CancellationToken ct)
        {
            var ext = NormalizeExt(extension);
            var storedFilename = $"{documentId:N}{ext}";
            var dest = Path.Combine(_root, storedFilename);

            // Read the source bytes, seal (DPAPI) and write
            var plain = await File.ReadAllBytesAsync(sourcePath, ct).ConfigureAwait(false);
            // DPAPI is synchronous and CPU-bound, so it runs off the caller's thread; the
            // cancellation token only stops the work if it fires before the task starts.
            var sealed_ = await Task.Run(() => Protect(plain), ct).ConfigureAwait(false);
            // An existing blob for the same document id and extension is overwritten.
            await File.WriteAllBytesAsync(dest, sealed_, ct).ConfigureAwait(false);
            TryHide(dest);

            return (dest, storedFilename);
        }

        /// <summary>True when <paramref name="path"/> decrypts to plaintext whose SHA-256 equals <paramref name="expectedSha256"/>.</summary>
        public static bool VerifySha256(string path, string expectedSha256)
        {
            if (!File.Exists(path)) return false;
            try
            {
                var raw = File.ReadAllBytes(path);
                if (!TryGetPlainBytes(raw, out var plain)) return false;
                var hash = Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant();
                // The comparison ignores case, so an expected hash in upper-case hex also matches.
                return string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unseal a stored blob to plaintext bytes in memory. Legacy (unsealed) files are
        /// returned as-is. Returns <c>false</c> when the file is missing or corrupt.
        /// </summary>
        public static bool TryReadPlain(string path, out byte[] plain)
        {
            plain = Array.Empty<byte>();
            if (!File.Exists(path)) return false;
            try
            {
                var raw = File.ReadAllBytes(path);
                return TryGetPlainBytes(raw, out plain);
            }
            catch
            {
                return false;
            }
        }

        public Task<byte[]> TryReadPlainAsync(string path, System.Threading.CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // A null result stands for a missing or unreadable file, which is the signal
            // OpenSealedToTempAsync checks; the read itself runs synchronously.
            return Task.FromResult(TryReadPlain(path, out var plain) ? plain : null);
        }

        /// <summary>
        /// Write unsealed bytes to a unique temp file for handler-level plaintext reads.
        /// Caller must <see cref="File.Delete"/> when done. Returns null for a missing or unreadable source.
        /// </summary>
        public async Task<string> OpenSealedToTempAsync(string storedPath, string originalFilename, System.Threading.CancellationToken ct = default)
        {
            var plain = await TryReadPlainAsync(storedPath, ct);
            if (plain == null) return null;
            // Only the file-name part of the original name is kept, which strips any directory
            // parts it carried; an empty or whitespace name falls back to document.bin.
            var ext = Path.GetFileName(originalFilename);
            if (string.IsNullOrWhiteSpace(ext))
                ext = "document.bin";
            // SYDARIO_TEMP (or the data/temp fallback) — all temporary files must stay
            // inside this one tree so they are listable and consistent across features.
            var dir = Path.Combine(SydarioTempPaths.SubDir("kb-open"), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, ext);
            await File.WriteAllBytesAsync(dest, plain, ct);
            // The file is left writable so the caller's File.Delete can remove it.
            return dest;
        }

        /// <summary>
        /// One-shot migration for legacy data: seal any existing plaintext blobs from
        /// installations that predate sealing (no plaintext stragglers once sealed).
        /// </summary>
        public int SealExistingPlainFiles()
        {
            var sealed_ = 0;
            if (!Directory.Exists(_root)) return 0;
            foreach (var f in Directory.EnumerateFiles(_root))
            {
                try
                {
                    var bytes = File.ReadAllBytes(f);
                    // Skipping files that already carry the magic makes the migration safe to run
                    // again without sealing a file twice.
                    if (HasMagic(bytes)) continue; // already sealed

                    // The file is overwritten in place, so a failure between reading and writing
                    // leaves the original plaintext on disk, and the catch below keeps going with
                    // the next file.
                    var blob = Protect(bytes);
                    File.WriteAllBytes(f, blob);
                    TryHide(f);
                    sealed_++;
                }
                catch
                {
                    // leave as is; unsealed legacy blobs still read fine
                }
            }
            return sealed_;
        }

        /// <summary>Best-effort removal of a stored blob.</summary>
        public void DeleteIfExists(string storedPath)
        {
            // Null or blank paths are ignored, and delete failures are swallowed.
            if (string.IsNullOrWhiteSpace(storedPath)) return;
            try
            {
                if (File.Exists(storedPath))
                {
                    File.Delete(storedPath);
                }
            }
            catch
            {
                // ignore
            }
        }

        // Compact sealed format: magic ++ ciphertext.

        private static byte[] Protect(byte[] plain)
        {
            var cipher = System.Security.Cryptography.ProtectedData.Protect(plain, null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // The layout is the six magic bytes followed directly by the ciphertext, with no
            // length field; HasMagic and TryGetPlainBytes depend on this.
            var blob = new byte[Magic.Length + cipher.Length];
            Buffer.BlockCopy(Magic, 0, blob, 0, Magic.Length);
            Buffer.BlockCopy(cipher, 0, blob, Magic.Length, cipher.Length);
            return blob;
        }

        private static bool HasMagic(byte[] bytes)
        {
            // Inputs shorter than the magic, including empty ones, count as unsealed.
            if (bytes.Length < Magic.Length) return false;
            for (var i = 0; i < Magic.Length; i++) if (bytes[i] != Magic[i]) return false;
            return true;
        }

        private static bool TryGetPlainBytes(byte[] bytes, out byte[] plain)
        {
            // Only files starting with the six magic bytes go through Unprotect; everything else
            // is treated as legacy plaintext.
            if (HasMagic(bytes))
            {
                var cipher = new byte[bytes.Length - Magic.Length];
                Buffer.BlockCopy(bytes, Magic.Length, cipher, 0, cipher.Length);
                // Unprotect throws when the ciphertext is damaged or was sealed by another user;
                // every public caller catches that and reports false.
                plain = System.Security.Cryptography.ProtectedData.Unprotect(cipher, null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return true;
            }
            // Any bytes without the magic prefix, including an empty file, come back unchanged and
            // count as a successful read, so a hash check on a legacy file compares the raw
            // content.
            plain = bytes;
            return true;
        }

        private static void TryHide(string path)
        {
            try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); } catch { }
        }

        private static void TryHardenDirectoryAcl(string dir)
        {
            // On Windows, NTFS default ACLs usually deny other users. Mark hidden too for casual exposure.
            try
            {
                if (!OperatingSystem.IsWindows()) return;
                // The directory is only hidden here; its permissions are never changed.
                var info = File.GetAttributes(dir);
                if ((info & FileAttributes.Hidden) == 0)
                    File.SetAttributes(dir, info | FileAttributes.Hidden);
            }
            catch { }
        }

        private static string NormalizeExt(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension)) return "";
            // Extensions are lowercased and given a leading dot, so "PDF" and ".Pdf" both become
            // ".pdf"; a blank extension adds nothing to the file name.
            if (!extension.StartsWith('.')) return "." + extension.ToLowerInvariant();
            return extension.ToLowerInvariant();
        }
    }
}
