/*
 * Parses Revu's binary recent-files data. It skips a header of one UInt32 and one Int64, reads a
 * record count, then reads that many records. Each record skips an Int64 and a Boolean before its
 * six fields.
 */
using System;
using System.IO;
using System.Linq;

internal static class DocumentReader {
	public static CachedDocument[] ReadDocuments(BinaryReader r) {
		r.ReadUInt32();
		r.ReadInt64();
		uint fileCount = r.ReadUInt32();

		// Range starting at 1 just runs the selector fileCount times. A count above int.MaxValue
		// casts to a negative number, which makes Range throw.
		return Enumerable.Range(1, (int)fileCount).Select(_ => ReadRecentFileRecord(r)).ToArray();

		static CachedDocument ReadRecentFileRecord(BinaryReader r) {
			r.ReadInt64();
			r.ReadBoolean();

			(string folderName, string fileName, DateTime fileOpenTime, int pageIndex, string fileExtendedProperties, string path) = Parse(r);

			return new CachedDocument(folderName, fileName, fileOpenTime, pageIndex, fileExtendedProperties, path);
		}

		static (string folderName, string fileName, DateTime fileOpenTime, int pageIndex, string fileExtendedProperties, string path) Parse(BinaryReader r) {
			string folderName = r.ReadString();
			string fileName = r.ReadString();
			// The Int64 is taken as a DateTime tick count, which gives a value of kind
			// Unspecified.
			DateTime fileOpenTime = new DateTime(r.ReadInt64());
			int pageIndex = r.ReadInt32();
			string fileExtendedProperties = r.ReadString();
			// BinaryReader strings are length-prefixed and decoded as UTF-8 here, and only the
			// path is trimmed.
			string path = r.ReadString().Trim();

			return (folderName, fileName, fileOpenTime, pageIndex, fileExtendedProperties, path);
		}
	}
}
