// Stand-in for Microsoft SQL Server used by tests and manual runs: the stand-in's own backup file
// format. A file holds one or more backup sets, each a header (database, position, name, checksum of
// the content) followed by the content bytes. It is not SQL Server's media format.
using System.Security.Cryptography;
using System.Text;

namespace SqlServerStandIn;

internal sealed record BackupSet(
    int Position, string Database, string? Name, string Server, DateTime Started,
    bool Compressed, bool HasChecksum, long ContentLength, bool Intact);

internal static class BackupFile
{
    private static readonly byte[] Magic = "SISQLBAK"u8.ToArray();
    public const int PageSize = 8192;

    /// <summary>
    /// Writes one set at the end of <paramref name="path"/> (or over it when <paramref name="overwrite"/>)
    /// and returns its position. IO exceptions are left to the caller, who turns them into SQL errors.
    /// </summary>
    public static BackupSet Append(string path, bool overwrite, string database, string? name, string server,
        bool compressed, bool checksum)
    {
        var position = !overwrite && File.Exists(path) ? ReadSets(path).Select(s => s.Position).DefaultIfEmpty(0).Max() + 1 : 1;

        // The content stands for the database's pages: 8 pages of data derived from the database name
        // and the moment of the backup, so two backups differ.
        var started = DateTime.Now;
        var content = new byte[8 * PageSize];
        var seed = SHA256.HashData(Encoding.UTF8.GetBytes($"{database}|{started.Ticks}|{position}"));
        for (var offset = 0; offset < content.Length; offset += seed.Length)
        {
            seed = SHA256.HashData(seed);
            seed.AsSpan(0, Math.Min(seed.Length, content.Length - offset)).CopyTo(content.AsSpan(offset));
        }

        using var stream = new FileStream(path, overwrite ? FileMode.Create : FileMode.Append, FileAccess.Write);
        using var w = new BinaryWriter(stream, Encoding.UTF8);
        w.Write(Magic);
        w.Write(position);
        w.Write(database);
        w.Write(name ?? "");
        w.Write(server);
        w.Write(started.Ticks);
        w.Write((byte)((compressed ? 1 : 0) | (checksum ? 2 : 0)));
        w.Write((long)content.Length);
        w.Write(SHA256.HashData(content));
        w.Write(content);
        return new BackupSet(position, database, name, server, started, compressed, checksum, content.Length, true);
    }

    /// <summary>
    /// The sets in the file, each checked against its checksum. Throws FileNotFoundException /
    /// DirectoryNotFoundException when it is missing and InvalidDataException when it is not a file
    /// this stand-in wrote.
    /// </summary>
    public static List<BackupSet> ReadSets(string path)
    {
        var sets = new List<BackupSet>();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var r = new BinaryReader(stream, Encoding.UTF8);
        while (stream.Position < stream.Length)
        {
            BackupSet header;
            byte[] expected;
            try
            {
                if (!r.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic)) throw new InvalidDataException();
                var position = r.ReadInt32();
                var database = r.ReadString();
                var name = r.ReadString();
                var server = r.ReadString();
                var started = new DateTime(r.ReadInt64());
                var flags = r.ReadByte();
                var length = r.ReadInt64();
                expected = r.ReadBytes(32);
                if (expected.Length != 32 || length < 0) throw new InvalidDataException();
                header = new BackupSet(position, database, name.Length == 0 ? null : name, server, started,
                    (flags & 1) != 0, (flags & 2) != 0, length, false);
            }
            catch (Exception ex) when (ex is EndOfStreamException or InvalidDataException or FormatException or ArgumentException)
            {
                // Bytes that don't start a set: a foreign file, or trailing bytes after the last set.
                if (sets.Count == 0) throw new InvalidDataException("Not a backup file written by the SQL Server stand-in.");
                break;
            }

            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[PageSize];
            long left = header.ContentLength;
            while (left > 0)
            {
                var n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (n == 0) break;
                sha.AppendData(buffer, 0, n);
                left -= n;
            }
            sets.Add(header with { Intact = left == 0 && sha.GetHashAndReset().AsSpan().SequenceEqual(expected) });
            if (left > 0) break;
        }
        return sets;
    }
}
