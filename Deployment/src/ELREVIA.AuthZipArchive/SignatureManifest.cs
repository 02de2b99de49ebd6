using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ELREVIA.AuthZipArchive.Verification
{
    /// <summary>
    /// The signed content of an archive: one line "name TAB sha256-hex" per entry except the signature
    /// entry, ordered by name, UTF-8. The signature entry holds a CMS SignedData with this manifest as content.
    /// </summary>
    public static class SignatureManifest
    {
        public const string EntryName = "META-INF/signature.p7s";

        public static byte[] Compute(IEnumerable<ZipArchiveEntry> entries)
        {
            var sb = new StringBuilder();
            foreach (var entry in entries.Where(e => e.FullName != EntryName).OrderBy(e => e.FullName, StringComparer.Ordinal))
            {
                using var s = entry.Open();
                sb.Append(entry.FullName).Append('\t').Append(Convert.ToHexString(SHA256.HashData(s))).Append('\n');
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
