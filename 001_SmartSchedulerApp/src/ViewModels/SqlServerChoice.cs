namespace SmartScheduler.App.ViewModels;

/// <summary>
/// Representa una opción de instancia MSSQL disponible para consulta en Analytics SQL Server.
/// </summary>
public sealed record SqlServerChoice(int? ConnectionId, string? ServerName, string Display, bool IsDefault)
{
    /// <summary>
    /// Without this, untemplated lists would show the record's full member dump, not Display.
    /// </summary>
    public override string ToString() => Display;
}
