// Replacement for the jump-list reader that the custom title plug-in imports (not served): reads a Windows
// *.automaticDestinations-ms file, a compound file whose "DestList" stream lists the recently used entries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        private const int HeaderSize = 32;
        private const int LastModifiedOffset = 96;
        private const int PathLengthOffset = 124;

        /// <summary>Reads the DestList of the file (Windows 10 layout, versions 3 and 4, little-endian).</summary>
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            using var reader = new BinaryReader(stream, Encoding.Unicode);

            reader.ReadInt32(); // version
            var entryCount = reader.ReadInt32();
            reader.ReadBytes(HeaderSize - 8);

            var entries = new List<DestListEntry>();
            for (var i = 0; i < entryCount; i++)
            {
                var entry = reader.ReadBytes(PathLengthOffset + 2);
                var lastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(entry, LastModifiedOffset));
                var pathLength = BitConverter.ToUInt16(entry, PathLengthOffset);
                var entryPath = Encoding.Unicode.GetString(reader.ReadBytes(pathLength * 2));
                reader.ReadBytes(4);
                entries.Add(new DestListEntry(entryPath, lastModified));
            }

            return new AutomaticDestination(new AppIdInfo(Path.GetFileNameWithoutExtension(path)), entries, path);
        }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(AppIdInfo appId, IReadOnlyList<DestListEntry> destListEntries, string sourceFile)
        {
            AppId = appId;
            DestListEntries = destListEntries;
            SourceFile = sourceFile;
        }

        public AppIdInfo AppId { get; }

        public IReadOnlyList<DestListEntry> DestListEntries { get; }

        /// <summary>The file the list was read from.</summary>
        public string SourceFile { get; }
    }

    /// <summary>The application the list belongs to: the list file's name before its extension.</summary>
    public class AppIdInfo
    {
        public AppIdInfo(string appId)
        {
            AppId = appId;
        }

        public string AppId { get; }
    }

    public class DestListEntry
    {
        public DestListEntry(string path, DateTimeOffset lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }

        public string Path { get; }

        public DateTimeOffset LastModified { get; }
    }
}
