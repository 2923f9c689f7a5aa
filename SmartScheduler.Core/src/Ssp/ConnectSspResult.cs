/*
 * Reports whether a connect attempt stored a credential, giving its id or an error.
 */
namespace SmartScheduler.Core.Ssp;

public record ConnectSspResult(bool Success, int? CredentialId, string? ErrorMessage);
