/*
 * Holds one immutable entry from Revu's recent-files list, with its folder, file name, open time,
 * page index, extended properties and path. All values are fixed at construction and only exposed
 * through getters.
 */
using System;

internal class CachedDocument {
	private readonly string folder;
	private readonly string fileName;
	private readonly DateTime fileOpenTime;
	private readonly int pageIndex;
	private readonly string extendedProperties;
	private readonly string path;

	public string Folder => folder;

	public string FileName => fileName;

	public DateTime FileOpenTime => fileOpenTime;

	public int PageIndex => pageIndex;

	public string ExtendedProperties => extendedProperties;

	public string Path => path;

	/// <summary>
	/// The reader passes the trimmed path as path.
	/// </summary>
	public CachedDocument(string folder, string fileName, DateTime fileOpenTime, int pageIndex, string extendedProperties, string path) {
		this.folder = folder;
		this.fileName = fileName;
		this.fileOpenTime = fileOpenTime;
		this.pageIndex = pageIndex;
		this.extendedProperties = extendedProperties;
		this.path = path;
	}
}
