namespace SmartScheduler.App.ViewModels;

/// <summary>
/// Representa una opción explícita para el campo Compress Database.
/// </summary>
public sealed record SqlCompressionChoice(string Display, string? Value, bool IsEnabled)
{
    /// <summary>
    /// Record ToString would print every member, so untemplated lists show Display instead.
    /// </summary>
    public override string ToString() => Display;
}
