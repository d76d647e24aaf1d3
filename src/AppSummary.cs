namespace ObbeTra.Service;

/// <summary>One app seen on this PC, as reported to observed-apps.</summary>
public sealed record AppSummary(string ExeName, string FriendlyName, bool Installed);
