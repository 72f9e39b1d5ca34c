/*
 * Keeps each user's chat organisation preferences (pinned chats, favourite friends, unread-only)
 * in a file named after the user id, by default under local application data. Save normalizes the
 * id lists, wraps them in a versioned envelope carrying the user id, serializes it to JSON, passes
 * it through Settings.Protect with true, and writes through a temporary file that is then moved
 * over the target. Load reads the file, passes it through Settings.Protect with false and
 * deserializes it. It returns Empty for any size, version or user mismatch and for any listed
 * storage error instead of throwing. Both paths zero the plaintext JSON buffer.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using Rentaro.Desktop;

namespace Rentaro.Wpf;

public sealed record OrganisationPreferences(
	Guid[] PinnedChats,
	Guid[] FavoriteFriends,
	bool UnreadOnly
) {
	public static OrganisationPreferences Empty => new([], [], false);
}

public sealed class ConversationOrganisationStore
{
	public const int MaximumIdsPerList = 500;
	/// <summary>
	/// 128 KiB limit. Load checks it against the file length and the bytes after Protect, and Save
	/// checks it against the protected bytes.
	/// </summary>
	private const int MaximumFileBytes = 131_072;
	/// <summary>
	/// A file written with any other version loads as Empty and is not converted.
	/// </summary>
	private const int CurrentVersion = 1;
	private readonly string directory;

	public ConversationOrganisationStore(string? directory = null)
	{
		this.directory = directory ?? Path.Combine(
			System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
			"Rentaro", "ConversationOrganisation");
	}

	/// <summary>
	/// The "N" format gives 32 hex digits without hyphens.
	/// </summary>
	private string FileName(Guid user) => Path.Combine(directory, user.ToString("N") + ".dat");

	public OrganisationPreferences Load(Guid user)
	{
		if (user == Guid.Empty) return OrganisationPreferences.Empty;
		byte[]? plainBytes = null;
		try
		{
			using var input = new FileStream(FileName(user), FileMode.Open,
				FileAccess.Read, FileShare.Read | FileShare.Delete);
			// Empty and oversized files are rejected before anything is read, which also keeps the
			// int cast in range.
			if (input.Length is <= 0 or > MaximumFileBytes) return OrganisationPreferences.Empty;
			var protectedBytes = new byte[(int)input.Length];
			input.ReadExactly(protectedBytes);
			plainBytes = Settings.Protect(protectedBytes, false);
			if (plainBytes.Length > MaximumFileBytes) return OrganisationPreferences.Empty;
			var stored = JsonSerializer.Deserialize<StoredPreferences>(plainBytes);
			// Rejects a file whose stored user id differs from the requested one, such as a file
			// copied under another user's name.
			if (stored is null || stored.Version != CurrentVersion ||
				stored.UserId != user || stored.Preferences is null)
				return OrganisationPreferences.Empty;
			// Normalized again because the stored lists may still hold empty ids, duplicates or
			// more than the cap.
			return Normalize(stored.Preferences);
		}
		catch (Exception error) when (IsStorageFailure(error))
		{
			return OrganisationPreferences.Empty;
		}
		finally
		{
			if (plainBytes is not null) CryptographicOperations.ZeroMemory(plainBytes);
		}
	}

	public bool Save(Guid user, OrganisationPreferences preferences)
	{
		if (user == Guid.Empty || preferences is null) return false;
		string? temporaryFile = null;
		byte[]? plainBytes = null;
		try
		{
			var stored = new StoredPreferences(CurrentVersion, user, Normalize(preferences));
			plainBytes = JsonSerializer.SerializeToUtf8Bytes(stored);
			var protectedBytes = Settings.Protect(plainBytes, true);
			// Refuses to write anything that Load would reject as oversized.
			if (protectedBytes.Length > MaximumFileBytes) return false;
			Directory.CreateDirectory(directory);
			var destination = FileName(user);
			// A random name in the same directory, and CreateNew fails rather than overwrite an
			// existing file.
			temporaryFile = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
			using (var output = new FileStream(temporaryFile, FileMode.CreateNew,
				FileAccess.Write, FileShare.None))
			{
				output.Write(protectedBytes);
				// Flush(true) pushes the data to disk before the move makes it visible.
				output.Flush(true);
			}
			File.Move(temporaryFile, destination, true);
			return true;
		}
		catch (Exception error) when (IsStorageFailure(error))
		{
			return false;
		}
		finally
		{
			if (plainBytes is not null) CryptographicOperations.ZeroMemory(plainBytes);
			if (temporaryFile is not null)
			{
				// After a successful move the temporary file no longer exists. This removes one
				// left behind by a failure.
				try { File.Delete(temporaryFile); }
				catch (Exception cleanupError) when (IsStorageFailure(cleanupError)) { }
			}
		}
	}

	private static OrganisationPreferences Normalize(OrganisationPreferences preferences) => new(
		NormalizeIds(preferences.PinnedChats), NormalizeIds(preferences.FavoriteFriends),
		preferences.UnreadOnly);

	/// <summary>
	/// Drops empty ids, keeps the first copy of each duplicate, then caps the count. For example,
	/// [a, Empty, a, b] becomes [a, b], and null becomes [].
	/// </summary>
	private static Guid[] NormalizeIds(Guid[]? ids) => ids?
		.Where(id => id != Guid.Empty).Distinct()
		.Take(MaximumIdsPerList).ToArray() ?? [];

	/// <summary>
	/// Only these exception types turn into Empty or false; any other exception propagates to the
	/// caller.
	/// </summary>
	private static bool IsStorageFailure(Exception error) => error is
		IOException or UnauthorizedAccessException or SecurityException or Win32Exception or
		CryptographicException or JsonException or ArgumentException or
		NotSupportedException;

	private sealed record StoredPreferences(
		int Version,
		Guid UserId,
		OrganisationPreferences Preferences
	);
}
