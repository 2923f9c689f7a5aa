namespace SmartScheduler.App.ViewModels;

/// <summary>
/// One SQL Server instance offered as a choice in the server lists.
/// </summary>
public sealed record SqlServerChoice(int? ConnectionId, string? ServerName, string Display, bool IsDefault)
{
    /// <summary>
    /// Without this, untemplated lists would show the record's full member dump, not Display.
    /// </summary>
    public override string ToString() => Display;
}
