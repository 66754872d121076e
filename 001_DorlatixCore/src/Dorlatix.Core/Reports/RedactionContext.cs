/*
 * Collects what redaction needs: a case-insensitive map from folder paths to placeholder tokens,
 * the user and machine names, capture device names, and a salt. ForCurrentUser fills the map
 * through Add, which trims trailing separators, skips short paths and keeps the first token
 * registered for a path. The salt is checked whenever it is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Dorlatix.Core.Reports;

// The redaction table; ForCurrentUser() builds it from the current process.
public sealed record RedactionContext(
	IReadOnlyDictionary<string, string> Folders,
	string UserName,
	string MachineName,
	IReadOnlyCollection<string> DeviceNames,
	string Salt)
{
	/// <summary>
	/// Runs Checked on the primary constructor argument, so constructing with a null or whitespace
	/// salt throws; the init accessor below applies the same check to `with` copies.
	/// </summary>
	private readonly string _salt = Checked(Salt);

	public string Salt
	{
		get => _salt;
		init => _salt = Checked(value);
	}

	/// <summary>Built from the current process: Environment folders, UserName / MachineName,
	/// and the given capture device names.</summary>
	public static RedactionContext ForCurrentUser(IEnumerable<string> deviceNames)
	{
		ArgumentNullException.ThrowIfNull(deviceNames);

		// Trimmed so the prefix test in the loop can append exactly one backslash.
		string home = Folder(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
		Dictionary<string, string> folders =
			new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		// TryAdd keeps the first entry, so if two special folders resolve to the same path, the
		// token added earlier wins.
		Add(folders, home, "%USERPROFILE%");
		Add(folders, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "%LOCALAPPDATA%");
		Add(folders, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "%APPDATA%");
		Add(folders, Path.GetTempPath(), "%TEMP%");

		ReadOnlySpan<(Environment.SpecialFolder Folder, string Name)> userFolders =
		[
			(Environment.SpecialFolder.MyMusic, "%MUSIC%"),
			(Environment.SpecialFolder.MyDocuments, "%DOCUMENTS%"),
			(Environment.SpecialFolder.Desktop, "%DESKTOP%"),
		];
		foreach ((Environment.SpecialFolder specialFolder, string name) in userFolders)
		{
			string folder = Folder(Environment.GetFolderPath(specialFolder));
			// Skips folders inside the profile, e.g. home C:\Users\a and Documents
			// C:\Users\a\Documents. If home is empty, all three are added.
			if (home.Length == 0 || !folder.StartsWith(home + "\\", StringComparison.OrdinalIgnoreCase))
			{
				Add(folders, folder, name);
			}
		}

		// Device names are copied at call time. The salt is 32 hex characters from a cryptographic
		// RNG.
		return new RedactionContext(
			folders,
			Environment.UserName,
			Environment.MachineName,
			[.. deviceNames],
			RandomNumberGenerator.GetHexString(32));
	}

	private static string Checked(string salt)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(salt);
		return salt;
	}

	private static string Folder(string path) => path.TrimEnd('\\', '/');

	// Drive roots (C:\) excluded so stray trimming can never produce "~".
	private static void Add(Dictionary<string, string> folders, string path, string name)
	{
		string folder = Folder(path);
		// Also drops empty paths, which is what an unavailable special folder returns.
		if (folder.Length > 3)
		{
			folders.TryAdd(folder, name);
		}
	}
}
