namespace SmartScheduler.Core.Ssp
{
    /// <summary>
    /// Caller-supplied inputs for connecting to the SSP backend at <c>SspBaseUrl</c>.
    /// </summary>
    public record ConnectSspRequest(
        string Name,
        string SspBaseUrl,
        string Email,
        string Password,
        string? TokenName = null,
        string? Description = null);
}
