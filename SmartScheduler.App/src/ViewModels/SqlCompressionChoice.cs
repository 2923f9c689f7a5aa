namespace SmartScheduler.App.ViewModels;

/// <summary>
/// One explicit choice for the Compress Database field.
/// </summary>
public sealed record SqlCompressionChoice(string Display, string? Value, bool IsEnabled)
{
    /// <summary>
    /// Record ToString would print every member, so untemplated lists show Display instead.
    /// </summary>
    public override string ToString() => Display;
}
