namespace Rentaro.Core;

/// <summary>What the user may edit about their own profile (not account-only fields).</summary>
/// <param name="RealName">Empty when unset. Paired with <see cref="RealNameVisibility"/>.</param>
/// <param name="Gender"><c>other</c> is stored as <c>unspecified</c>.</param>
public record ProfileInput(
	string RealName = "",
	string About = "",
	string Gender = "unspecified",
	string Accent = "#5865F2",
	string RealNameVisibility = "friends",
	string AboutVisibility = "friends",
	bool AllowFriendRequests = true,
	bool AllowCalls = true,
	bool AllowGroupInvites = true,
	string[]? Languages = null,
	string[]? LookingFor = null,
	bool ShowLastSeen = false)
{
	/// <summary>
	/// These restate the generated positional properties. Gender is declared by hand because its
	/// setter normalizes.
	/// </summary>
	public string RealName { get; init; } = RealName;
	public string About { get; init; } = About;
	public string Accent { get; init; } = Accent;
	public string RealNameVisibility { get; init; } = RealNameVisibility;
	public string AboutVisibility { get; init; } = AboutVisibility;
	public bool AllowFriendRequests { get; init; } = AllowFriendRequests;
	public bool AllowCalls { get; init; } = AllowCalls;
	public bool AllowGroupInvites { get; init; } = AllowGroupInvites;
	/// <summary>
	/// A null list stays null and is not turned into an empty array.
	/// </summary>
	public string[]? Languages { get; init; } = Languages;
	public string[]? LookingFor { get; init; } = LookingFor;
	public bool ShowLastSeen { get; init; } = ShowLastSeen;

	/// <summary>
	/// <c>other</c> is normalized to <c>unspecified</c>, both on construction and on <c>with</c>.
	/// </summary>
	public string Gender { get; init => field = NormalizeGender(value); } = NormalizeGender(Gender);

	/// <summary>
	/// Only the exact lowercase "other" is mapped. "Other", "" and every other value pass through
	/// unchanged.
	/// </summary>
	private static string NormalizeGender(string value) =>
		value == "other" ? "unspecified" : value;
}

/// <summary>A user's profile together with its editable <see cref="ProfileInput"/> details.</summary>
public record UserProfile(
	Guid Id,
	string Username,
	bool NeedsOnboarding,
	ProfileInput Details,
	string? AvatarUrl = null,
	string? BannerUrl = null,
	bool IsSelf = false,
	bool IsFriend = false,
	string? SteamId = null,
	bool CanUnlinkSteam = true,
	TeammateRating? TeammateRating = null);

/// <summary>
/// Profile.Gender is already normalized, because ProfileInput normalizes it on construction.
/// </summary>
public record OnboardingInput(string Username, ProfileInput Profile);
