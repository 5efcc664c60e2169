/*
 * Watches a single file path and raises Changed when that file changes, or when its folder is
 * renamed away from or back to its path. Start builds two FileSystemWatchers rooted one level
 * above the file's folder. One is filtered to the file name; the other sees every rename. Stop
 * detaches and disposes both, and Start calls Stop first, all under one lock.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using JumpList.Automatic;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
	private readonly object m_Locker = new object();

	private FileSystemWatcher m_FileWatcher;

	private FileSystemWatcher m_RenamedFileWatcher;

	private readonly string m_FilePath;

	private readonly string m_File;

	private readonly string m_Dir;

	private readonly string m_ParentDir;

	/// <summary>
	/// The empty default handler lets FilterChanged invoke Changed without a null check.
	/// </summary>
	public event EventHandler Changed = (sender, e) =>
	{
	};

	public CustomTitleFileWatcher(string path)
	{
		m_FilePath = path;
		m_Dir = Path.GetDirectoryName(path);
		m_File = Path.GetFileName(path);
		// For C:\a\b\t.txt this gives m_Dir C:\a\b, m_File t.txt and m_ParentDir C:\a, so renames
		// of C:\a\b itself can be seen.
		m_ParentDir = Path.GetDirectoryName(m_Dir);
	}

	public void Start()
	{
		lock (m_Locker)
		{
			try
			{
				// The lock is re-entrant, so calling Stop here while holding it works and drops
				// any earlier watchers.
				Stop();
				m_FileWatcher = new FileSystemWatcher(m_ParentDir, m_File);
				m_FileWatcher.IncludeSubdirectories = true;
				m_FileWatcher.Changed += FileChanged;
				m_FileWatcher.Created += FileChanged;
				m_FileWatcher.Deleted += FileChanged;
				m_FileWatcher.Renamed += RenamedFileChanged;
				m_FileWatcher.EnableRaisingEvents = true;
				m_RenamedFileWatcher = new FileSystemWatcher(m_ParentDir);
				m_RenamedFileWatcher.IncludeSubdirectories = true;
				m_RenamedFileWatcher.Renamed += RenamedFileChanged;
				m_RenamedFileWatcher.EnableRaisingEvents = true;
			}
			catch (Exception ex)
			{
				// Failures are only logged and Start does not rethrow.
				ApplicationLog.WriteError(ex);
			}
		}
	}

	public void Stop()
	{
		lock (m_Locker)
		{
			if (m_FileWatcher != null)
			{
				m_FileWatcher.EnableRaisingEvents = false;
				m_FileWatcher.Changed -= FileChanged;
				m_FileWatcher.Created -= FileChanged;
				m_FileWatcher.Deleted -= FileChanged;
				m_FileWatcher.Renamed -= RenamedFileChanged;
				m_FileWatcher.Dispose();
				m_FileWatcher = null;
			}
			if (m_RenamedFileWatcher != null)
			{
				m_RenamedFileWatcher.EnableRaisingEvents = false;
				m_RenamedFileWatcher.Renamed -= RenamedFileChanged;
				m_RenamedFileWatcher.Dispose();
				m_RenamedFileWatcher = null;
			}
		}
	}

	private void FileChanged(object sender, FileSystemEventArgs e)
	{
		lock (m_Locker)
		{
			// The null check drops events that arrive after Stop; the comparison is
			// case-sensitive, so only the exact path counts.
			if (m_FileWatcher != null && string.Compare(e.FullPath, m_FilePath, StringComparison.InvariantCulture) == 0)
			{
				FilterChanged();
			}
		}
	}

	private void RenamedFileChanged(object sender, RenamedEventArgs e)
	{
		// This fires on three cases: the folder renamed away from m_Dir, a folder renamed to m_Dir
		// while the file exists in it, or the file itself renamed away.
		if (string.Compare(e.OldFullPath, m_Dir, StringComparison.InvariantCulture) == 0 && File.Exists(Path.Combine(e.FullPath, m_File)) || (string.Compare(e.FullPath, m_Dir, StringComparison.InvariantCulture) == 0 && File.Exists(Path.Combine(e.FullPath, m_File))) || string.Compare(e.OldFullPath, m_FilePath, StringComparison.InvariantCulture) == 0)
		{
			FilterChanged();
		}
	}

	private void FilterChanged()
	{
		Changed(this, EventArgs.Empty);
	}
}
