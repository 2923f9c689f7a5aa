namespace SmartScheduler.App.ViewModels;

/// <summary>
/// Pairs a label shown to the user with the base URL it selects.
/// </summary>
public sealed record SspEnvironmentChoice(string Display, string BaseUrl);
