using System;

/// <summary>
/// Immutable record of one recent-file entry, with every value fixed by the constructor.
/// </summary>
internal class CachedDocument {
	private readonly string folder;
	private readonly string fileName;
	private readonly DateTime lastWriteUtc;
	private readonly int number;
	private readonly string category;
	private readonly string description;

	public string Folder => folder;

	public string FileName => fileName;

	public DateTime LastWriteUtc => lastWriteUtc;

	public int Number => number;

	public string Category => category;

	public string Description => description;

	/// <summary>
	/// The reader passes the page index as number, extended properties as category and the trimmed
	/// path as description.
	/// </summary>
	public CachedDocument(string folder, string fileName, DateTime lastWriteUtc, int number, string category, string description) {
		this.folder = folder;
		this.fileName = fileName;
		this.lastWriteUtc = lastWriteUtc;
		this.number = number;
		this.category = category;
		this.description = description;
	}
}
