/*
 * Pairs a jump-list AutomaticDestination with a DateTime in a read-only holder; the constructor
 * sets both values once and the properties return them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp
{
	private readonly AutomaticDestination m_AutomaticDestination;
	private readonly DateTime m_Timestamp;

	public AutomaticDestination AutomaticDestination
	{
		get
		{
			return m_AutomaticDestination;
		}
	}

	public DateTime Timestamp
	{
		get
		{
			return m_Timestamp;
		}
	}

	/// <summary>
	/// The arguments are not checked, so a null destination is stored as given.
	/// </summary>
	public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
	{
		m_AutomaticDestination = automaticDestination;
		m_Timestamp = timestamp;
	}
}
