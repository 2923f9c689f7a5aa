/*
 * Manages stored SSP credentials. Connecting logs in with email and password, stores the returned
 * access token only in its DataProtection-protected form, and records the token's SSP-side id when
 * it can be found. Test, set-active and delete each load the tracked row by id and save their
 * changes through the same context. Deactivation and deletion are refused while any schedule
 * references the credential, and the referencing schedule names are returned sorted.
 * GetPlaintextToken is the shared unprotect step that testing and deleting use before building an
 * authenticated client.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Ssp;

public class SspCredentialService
{
    private readonly SchedulerDbContext _db;
    /// <summary>
    /// Builds an API client for a base URL and an optional bearer token.
    /// </summary>
    private readonly ISspApiClientFactory _clients;
    private readonly ILogger<SspCredentialService> _logger;

    public SspCredentialService(
        SchedulerDbContext db,
        ISspApiClientFactory clients,
        ILogger<SspCredentialService> logger)
    {
        _db = db;
        _clients = clients;
        _logger = logger;
    }

    /// <summary>
    /// Read-only list ordered by id; the rows are not tracked, so editing them and saving through
    /// this context changes nothing.
    /// </summary>
    public async Task<List<SspCredential>> ListAsync(CancellationToken ct = default)
        => await _db.SspCredentials
            .AsNoTracking()
            .OrderBy(c => c.CredentialId)
            .ToListAsync(ct);

    /// <summary>
    /// Returns a tracked row, or null when no credential has that id.
    /// </summary>
    public async Task<SspCredential?> GetAsync(int credentialId, CancellationToken ct = default)
        => await _db.SspCredentials.FirstOrDefaultAsync(c => c.CredentialId == credentialId, ct);

    /// <summary>
    /// Failures are returned rather than thrown; an API error passes its message through, and any
    /// other exception, including cancellation, also becomes a failed result carrying its message.
    /// </summary>
    public async Task<ConnectSspResult> ConnectAsync(ConnectSspRequest req, CancellationToken ct = default)
    {
        try
        {
            // Token name defaults to one per machine.
            string tokenName = string.IsNullOrWhiteSpace(req.TokenName)
                ? "SmartScheduler-" + Environment.MachineName
                : req.TokenName;

            // Login uses an anonymous client; no bearer token yet.
            var client = _clients.Create(req.SspBaseUrl, accessToken: null);
            // Login goes through the anonymous client created just above.
            var login = await client.LoginAsync(req.Email, req.Password, tokenName, ct);
            // A missing user or token collapses to an empty string, which the next check turns
            // into a failed result.
            string token = login.User?.AccessToken ?? "";
            if (string.IsNullOrWhiteSpace(token))
                return new ConnectSspResult(false, null, "SSP login succeeded but no access_token was returned.");

            // Resolve the SSP-side id of the token we just minted, so it can be revoked when the credential is deleted.
            int? tokenId = null;
            // A failed probe is only logged; tokenId stays null, and DeleteAsync later skips
            // remote revocation for this credential.
            try
            {
                var authed = _clients.Create(req.SspBaseUrl, token);
                var me = await authed.GetMeAsync(ct);
                // Takes the first listed token whose name equals tokenName; when none matches, the
                // id stays null.
                var mine = me.Tokens?.FirstOrDefault(t => t.Name == tokenName);
                tokenId = mine?.Id;
            }
            catch (Exception probeEx)
            {
                _logger.LogWarning(probeEx, "SSP login succeeded but /users/me probe failed — proceeding without token id.");
            }

            // Trailing slashes are removed from the base URL, so a URL ending in "//" is stored
            // without either slash. The test fields start as successful because the login has just
            // worked.
            var entity = new SspCredential
            {
                Name = req.Name,
                SspBaseUrl = req.SspBaseUrl.TrimEnd('/'),
                LoginEmail = req.Email,
                TokenName = tokenName,
                AccessTokenProtected = DataProtection.Protect(token),
                AccessTokenId = tokenId,
                TokenIssuedAt = MalaysiaTime.Now,
                LastTestedAt = MalaysiaTime.Now,
                LastTestSuccess = true,
                Description = req.Description,
            };
            _db.SspCredentials.Add(entity);
            // Saving assigns CredentialId, which the success result then returns.
            await _db.SaveChangesAsync(ct);

            return new ConnectSspResult(true, entity.CredentialId, null);
        }
        catch (SspApiException sx)
        {
            // Only the status and message are logged, not the exception object.
            _logger.LogWarning("SSP connect failed: {Status} {Message}", sx.StatusCode, sx.Message);
            return new ConnectSspResult(false, null, sx.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SSP connect failed with unexpected error.");
            return new ConnectSspResult(false, null, ex.Message);
        }
    }

    /// <summary>
    /// Returns false for an unknown id without writing anything; otherwise it calls the SSP user
    /// endpoint with the stored token and records the outcome on the row.
    /// </summary>
    public async Task<bool> TestAsync(int credentialId, CancellationToken ct = default)
    {
        var cred = await _db.SspCredentials.FirstOrDefaultAsync(c => c.CredentialId == credentialId, ct);
        if (cred is null) return false;

        try
        {
            string? token = GetPlaintextToken(cred);
            // Throwing here routes a missing or unreadable token into the catch, so it is recorded
            // as a failed test.
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("No stored token for credential.");
            var client = _clients.Create(cred.SspBaseUrl, token);
            await client.GetMeAsync(ct);
            cred.LastTestedAt = MalaysiaTime.Now;
            cred.LastTestSuccess = true;
            cred.LastErrorMessage = null;
            await _db.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            // On failure the exception message is stored, and a later success clears it.
            cred.LastTestedAt = MalaysiaTime.Now;
            cred.LastTestSuccess = false;
            cred.LastErrorMessage = ex.Message;
            await _db.SaveChangesAsync(ct);
            return false;
        }
    }

    /// <summary>
    /// Saved false with Blocked false means either the id is unknown or the credential is already
    /// in the requested state. Only deactivation checks schedules, so activating always saves.
    /// </summary>
    public async Task<SetActiveResult> SetActiveAsync(int credentialId, bool isActive, CancellationToken ct = default)
    {
        var cred = await _db.SspCredentials.FirstOrDefaultAsync(c => c.CredentialId == credentialId, ct);
        if (cred is null)
            return new SetActiveResult(false, false, Array.Empty<string>());

        if (cred.IsActive == isActive)
            return new SetActiveResult(false, false, Array.Empty<string>());

        if (!isActive)
        {
            // Names of every schedule pointing at this credential, sorted by name, are returned to
            // the caller as the reason for refusal.
            var blocking = await _db.Schedules
                .AsNoTracking()
                .Where(s => s.SspCredentialId == credentialId)
                .OrderBy(s => s.Name)
                .Select(s => s.Name)
                .ToListAsync(ct);
            if (blocking.Count > 0)
                return new SetActiveResult(false, true, blocking);
        }

        cred.IsActive = isActive;
        await _db.SaveChangesAsync(ct);
        return new SetActiveResult(true, false, Array.Empty<string>());
    }

    public async Task<DeleteCredentialResult> DeleteAsync(int credentialId, CancellationToken ct = default)
    {
        var cred = await _db.SspCredentials.FirstOrDefaultAsync(c => c.CredentialId == credentialId, ct);
        if (cred is null)
            return new DeleteCredentialResult(false, false, Array.Empty<string>());

        // Same schedule check as deactivation; any referencing schedule stops the delete before
        // remote revocation is attempted.
        var blocking = await _db.Schedules
            .AsNoTracking()
            .Where(s => s.SspCredentialId == credentialId)
            .OrderBy(s => s.Name)
            .Select(s => s.Name)
            .ToListAsync(ct);
        if (blocking.Count > 0)
            return new DeleteCredentialResult(false, true, blocking);

        // Best-effort revoke on SSP side. Local row deletion proceeds even if this fails.
        if (cred.AccessTokenId is int tokenId)
        {
            try
            {
                var token = GetPlaintextToken(cred);
                // A token that is empty or cannot be unprotected skips revocation without logging.
                if (!string.IsNullOrEmpty(token))
                {
                    var client = _clients.Create(cred.SspBaseUrl, token);
                    await client.RevokeTokenAsync(tokenId, ct);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not revoke token on SSP side. Removing local row anyway.");
            }
        }

        // The row is removed whether or not revocation succeeded.
        _db.SspCredentials.Remove(cred);
        await _db.SaveChangesAsync(ct);
        return new DeleteCredentialResult(true, false, Array.Empty<string>());
    }

    /// <summary>
    /// Returns null both when nothing is stored and when unprotecting fails, so callers treat the
    /// two cases the same as having no token.
    /// </summary>
    public static string? GetPlaintextToken(SspCredential cred)
    {
        if (string.IsNullOrEmpty(cred.AccessTokenProtected)) return null;
        return DataProtection.TryUnprotect(cred.AccessTokenProtected, out var plain) ? plain : null;
    }
}
