using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Time;

namespace SmartScheduler.Core.Ssp
{
    public class SspUploadService
    {
        private readonly SchedulerDbContext _db;
        private readonly ISspApiClientFactory _clients;
        private readonly ILogger<SspUploadService> _logger;

        // Discovered backend descriptor per credential — cached so we only ask the
        // server once per service instance.
        private readonly Dictionary<int, SspUploadBackend> _backendCache = new();

        public SspUploadService(
            SchedulerDbContext db,
            ISspApiClientFactory clients,
            ILogger<SspUploadService> logger)
        {
            _db = db;
            _clients = clients;
            _logger = logger;
        }

        /// <summary>
        /// Uploads a local file to SSP using the transport the backend tells us
        /// to use. The dispatch is:
        ///   1. Discover backend once per credential (cached).
        ///   2. If backend is S3 → S3 multipart upload.
        ///   3. Else → chunked TUS upload plus a finalize handshake that
        ///      registers the file on SSP.
        /// After a TUS upload the size SSP reports is compared against the local
        /// file; a mismatch is returned as a failure so the local copy is kept.
        /// </summary>
        public async Task<SspUploadResult> UploadAsync(
            int credentialId,
            string filePath,
            int? parentFolderId = null,
            IProgress<long>? bytesSent = null,
            CancellationToken ct = default,
            string? remoteFileName = null,
            string? duplicateStrategy = null)
        {
            // Every failure result built here carries null ids and names.
            var cred = await _db.SspCredentials.FirstOrDefaultAsync(c => c.CredentialId == credentialId, ct);
            if (cred == null)
                // Connection was removed after the schedule was saved. Say so
                // plainly — the local file is still where Backup Path pointed.
                return new SspUploadResult(false, null, null, null,
                    "The SSP connection of this schedule was removed, so the backup was not uploaded. " +
                    "Choose another one in the schedule, then click Retry.");
            if (!cred.IsActive)
                return new SspUploadResult(false, null, null, null,
                    $"The SSP connection '{cred.Name}' is switched off, so the backup was not uploaded. " +
                    "Switch it on in Settings, then click Retry.");

            // The token is decrypted per call and passed on to the clients created below, not
            // stored on this instance.
            var token = SspCredentialService.GetPlaintextToken(cred);
            // An empty or null token stops the upload before any server call.
            if (string.IsNullOrEmpty(token))
                return new SspUploadResult(false, null, null, null, "Stored token could not be decrypted on this machine.");

            try
            {
                // ── Discover backend (cached per credential) ──────────────
                SspUploadBackend? backend;
                if (!_backendCache.TryGetValue(credentialId, out backend))
                {
                    try
                    {
                        backend = await _clients
                            .Create(cred.SspBaseUrl, token)
                            .GetUploadBackendAsync("ssp", ct);
                        _logger.LogInformation(
                            "SSP backend for 'ssp' uploads: id={Id}, driver={Driver}.",
                            backend?.Id, backend?.Driver ?? "(none)");
                    }
                    catch (Exception ex)
                    {
                        // Unknown upload backend or transient error. Default to TUS.
                        backend = null;
                        _logger.LogWarning(ex,
                            "Could not discover SSP upload backend for {File}; defaulting to TUS.",
                            filePath);
                    }
                    // The cache also stores null after a failed discovery. From then on this
                    // instance uses TUS for that credential and never asks the server again.
                    _backendCache[credentialId] = backend;
                }

                // Only a backend that reports S3 takes the multipart path. Anything else,
                // including a null from a failed discovery, falls through to TUS.
                if (backend != null && backend.IsS3)
                {
                    return await UploadViaMultipartAsync(
                        cred, backend, token, filePath, parentFolderId,
                        remoteFileName, duplicateStrategy, bytesSent, ct);
                }

                // ── TUS upload (default) ─────────────────────────────────
                // The factory hands back a fresh client carrying this run's
                // token, so concurrent uploads never share a bearer.
                var tus = _clients.CreateTus(cred.SspBaseUrl, token);
                var result = await tus.UploadAsync(filePath, parentFolderId: parentFolderId, bytesSent: bytesSent, ct: ct,
                    remoteFileName: remoteFileName, duplicateStrategy: duplicateStrategy);

                // LastUsedAt is written before the result is checked, so a failed attempt still
                // counts as use. A cancelled save throws into the outer catch blocks.
                cred.LastUsedAt = MalaysiaTime.Now;
                await _db.SaveChangesAsync(ct);

                if (!result.Success)
                {
                    _logger.LogWarning(
                        "TUS upload failed for {File} after {Retries} retries: {Err}",
                        filePath, result.Retries, result.ErrorMessage);
                    return new SspUploadResult(false, null, null, null, result.ErrorMessage);
                }

                _logger.LogInformation(
                    "TUS upload OK for {File} — {Bytes} bytes in {Duration} ({Retries} retries), key={Key}",
                    filePath, result.BytesSent, result.Duration, result.Retries, result.UploadKey);

                // Finalize only runs after the bytes are fully sent. It registers the upload under
                // its UploadKey and returns the size SSP stored.
                var fin = await tus.FinalizeAsync(result.UploadKey, ct);

                if (!fin.Success)
                {
                    _logger.LogWarning(
                        "TUS finalize failed for {File}: {Err}",
                        filePath, fin.ErrorMessage);
                    // The bytes may already sit on the server, but without a file entry this
                    // counts as failure and the local copy stays.
                    return new SspUploadResult(false, null, null, null,
                        "Bytes uploaded but SSP could not register the file: " + fin.ErrorMessage);
                }

                _logger.LogInformation(
                    "TUS finalize OK — FileEntryId={Id}, on-disk name={FileName}",
                    fin.FileEntryId, fin.FileName);

                // ── Local-copy deletion guard: VERIFY SIZE ────────────────
                // The caller deletes local files on Success only, so compare the
                // size SSP stored against the local file and refuse Success on
                // any drift.
                long local;
                // If the local file can't be read, local takes the bytes TUS reports as sent. The
                // check below then compares SSP's stored size with that count instead of with the
                // file.
                try { local = new System.IO.FileInfo(filePath).Length; }
                catch { local = result.BytesSent; }   // unreadable path → can't verify
                // Is SSP's stored copy verifiable against the local file?
                //   null or <= 0 → SSP did not report a usable size; nothing can
                //                  be proven, so the upload is left as a success.
                //   != local     → genuine mismatch → downgrade.
                var stored = fin.FileSize;
                // A reported size of 0 counts the same as no size. It never triggers a downgrade,
                // so success stands whenever SSP gives nothing usable.
                if (stored.HasValue && stored.Value > 0)
                {
                    // Example: the local file is 1,048,576 bytes and SSP stored 1,040,000. The
                    // result is a failure with BytesSent 1,040,000, so the local copy is kept.
                    if (stored.Value != local)
                    {
                        // Finalize succeeded but the stored file differs from the
                        // local copy. Downgrade to failure so the caller keeps it.
                        _logger.LogWarning(
                            "SSP size verification FAILED for {File}: local {Local} bytes vs SSP-stored {Server} bytes.",
                            filePath, local, stored.Value);
                        // This failure still carries FileEntryId and FileName, because SSP did
                        // register the file. BytesSent here is the stored size, not the count
                        // sent.
                        return new SspUploadResult(
                            Success:         false,
                            FileEntryId:     fin.FileEntryId,
                            FileEntryHash:   fin.Hash,
                            FileSizeBytes:   stored.Value,
                            ErrorMessage:    $"Upload verification failed: SSP stored {stored.Value:N0} bytes but the local file " +
                                             $"is {local:N0} bytes. The uploaded file is likely incomplete — local copy kept. " +
                                             "This usually means the SSP server hit a size, quota, or disk limit.");
                    }
                    _logger.LogInformation(
                        "SSP size verification OK for {File}: {Bytes} bytes match.",
                        filePath, local);
                }
                else
                {
                    // SSP returned success but didn't report a file size — log a warning
                    // and leave the upload as a success.
                    _logger.LogWarning(
                        "SSP did not report a stored file size for {File}; skipping size verification (upload left as success).",
                        filePath);
                }

                // On success BytesSent is the TUS sent count. The stored size only decides pass or
                // fail.
                return new SspUploadResult(
                    Success: true,
                    FileEntryId: fin.FileEntryId,
                    FileEntryHash: fin.Hash,
                    FileSizeBytes: result.BytesSent,
                    ErrorMessage: null);
            }
            catch (SspApiException ex)
            {
                // API errors are logged without the exception object. Only the status and message
                // are logged, and the message is returned to the caller.
                _logger.LogWarning("SSP upload failed: {Status} {Message}", ex.StatusCode, ex.Message);
                return new SspUploadResult(false, null, null, null, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception also ends as a failed result instead of propagating, so the
                // caller never deletes the local copy on it.
                _logger.LogError(ex, "SSP upload failed unexpectedly.");
                return new SspUploadResult(false, null, null, null, ex.Message);
            }
        }

        // Multipart upload path — the SSP server reports an S3 backend.
        private async Task<SspUploadResult> UploadViaMultipartAsync(
            SspCredential cred,
            SspUploadBackend backend,
            string token,
            string filePath,
            int? parentFolderId,
            string? remoteFileName,
            string? duplicateStrategy,
            IProgress<long>? bytesSent,
            CancellationToken ct)
        {
            _logger.LogInformation(
                "Uploading {File} to SSP via S3 multipart (backend={Backend}, driver={Driver}).",
                filePath, backend.Id, backend.Driver);

            // Fresh client bound to this run's token, as in the TUS path.
            var mp = _clients.CreateS3Multipart(cred.SspBaseUrl, token);
            // This scope is the same "ssp" used when the backend was discovered.
            var result = await mp.UploadAsync(
                localFile:         filePath,
                backendId:         backend.Id,
                uploadType:        "ssp",
                remoteFileName:    remoteFileName,
                duplicateStrategy: duplicateStrategy,
                parentFolderId:    parentFolderId,
                bytesSent:         bytesSent,
                ct:                ct);

            // As in the TUS path, LastUsedAt is saved before success is known. An exception here
            // reaches the catch blocks in UploadAsync.
            cred.LastUsedAt = MalaysiaTime.Now;
            await _db.SaveChangesAsync(ct);

            if (!result.Success)
            {
                _logger.LogWarning(
                    "S3 multipart upload failed for {File}: {Err}",
                    filePath, result.ErrorMessage);
                // CompletionUnknown is passed through to the caller.
                return new SspUploadResult(false, null, null, null, result.ErrorMessage, result.CompletionUnknown);
            }
            _logger.LogInformation(
                "S3 multipart upload OK for {File} — fileEntryId={Id}, name={Name}, {Bytes} bytes in {Duration}.",
                filePath, result.FileEntryId, result.FileName, result.BytesSent, result.Duration);
            // This path does no local size comparison. FileSizeBytes takes the size the server reports
            // when there is one and otherwise falls back to the bytes sent.
            return new SspUploadResult(
                Success:      true,
                FileEntryId:  result.FileEntryId,
                FileEntryHash: result.Hash,
                FileSizeBytes: result.FileSize ?? result.BytesSent,
                ErrorMessage: null);
        }
    }
}
