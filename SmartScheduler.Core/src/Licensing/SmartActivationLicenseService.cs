/*
 * Works out whether a SmartAcc licence unlocks SmartScheduler, first by asking
 * SLR.SmartLicenseReader for each accepted licence name and otherwise by reading the *.encrypt
 * licence files found in the configured folders. CheckAsync runs that lookup on a worker thread
 * with a 20-second limit, falls back to the file-existence service when it throws or times out,
 * stores the result in _current and raises StatusChanged when the result differs from the last
 * one. The file scan decrypts each file keyed by its own serial, sorts the results into products
 * and covers, and picks a block, an activated product or an active cover in that order. It also
 * gathers active cover expiries, including those from differing copies in later folders, for the
 * cover notice.
 */
using System.Data;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SLR;

namespace SmartScheduler.Core.Licensing;

/// <summary>
/// Adapter over the vendor-supplied <c>SLR.SmartLicenseReader</c> facade.
///
/// When the reader finds no usable licence, the <c>*.encrypt</c> licence files in the
/// configured folders are scanned and decrypted directly. When the reader throws or
/// times out, a file-existence check is used instead.
/// </summary>
public class SmartActivationLicenseService : ILicenseService
{
    /// <summary>
    /// Options supply AcceptedLicenseNames, SearchDirectories and WarningDays; they are read once
    /// in the constructor and not refreshed.
    /// </summary>
    private readonly LicenseOptions _options;
    /// <summary>
    /// Used only when the reader lookup throws or times out; its Valid result is then reported as
    /// ReaderError.
    /// </summary>
    private readonly FileExistenceLicenseService _fileFallback;
    private readonly Microsoft.Extensions.Logging.ILogger<SmartActivationLicenseService> _logger;

    /// <summary>
    /// Starts as Unknown, so the first CheckAsync always differs from it unless it also yields
    /// Unknown, and StatusChanged fires.
    /// </summary>
    private LicenseInfo _current = new(LicenseStatus.Unknown);

    public SmartActivationLicenseService(
        IOptions<LicenseOptions> options,
        FileExistenceLicenseService fileFallback,
        Microsoft.Extensions.Logging.ILogger<SmartActivationLicenseService> logger)
    {
        _options       = options.Value;
        _fileFallback  = fileFallback;
        _logger        = logger;
    }

    public LicenseInfo Current => _current;

    public event EventHandler<LicenseInfo>? StatusChanged;

    /// <summary>
    /// The only public entry point; Current stays at its last value until this is called again.
    /// </summary>
    public async Task<LicenseInfo> CheckAsync(CancellationToken ct = default)
    {
        // Kept before the await so the change test compares against the state from before this
        // check.
        var previous = _current;
        LicenseInfo next;

        // WaitAsync only stops the wait; ReadFromSlr keeps running on its thread after a timeout,
        // and the resulting TimeoutException lands in the catch below like any other failure.
        try
        {
            // SLR can take a while on machines with many files; cap the wall time.
            next = await Task.Run(ReadFromSlr, ct)
                             .WaitAsync(TimeSpan.FromSeconds(20), ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SLR.SmartLicenseReader threw or timed out — falling back to file-existence check.");
            next = await _fileFallback.CheckAsync(ct);
            // A licence the fallback finds present is not trusted as Valid here, so the reader
            // failure stays visible to callers.
            if (next.Status == LicenseStatus.Valid)
                next = next with { Status = LicenseStatus.ReaderError, ErrorMessage = ex.Message };
        }

        // Failures of the guard are swallowed, so they never change the licence result being
        // returned.
        if (OperatingSystem.IsWindows())
        {
            try { LicenseAgentGuard.Adopt(_logger); } catch { }
        }

        // Current is updated before the event fires, so handlers reading Current see the new
        // value.
        _current = next;

        // LicenseInfo is compared by value (it is a record), so any field change counts, for
        // example CoverDaysToExpire going from 12 to 11 overnight raises StatusChanged even with
        // the status unchanged.
        if (!previous.Equals(next))
        {
            _logger.LogInformation(
                "License status: {Old} -> {New} ({Days} days remaining)",
                previous.Status, next.Status, next.CoverDaysToExpire);
            StatusChanged?.Invoke(this, next);
        }

        return next;
    }

    /// <summary>
    /// Runs synchronously on a worker thread started by CheckAsync; it may throw only from creating
    /// the reader, since the per-name calls catch their own errors.
    /// </summary>
    private LicenseInfo ReadFromSlr()
    {
        // A fresh reader per check; FindLicenseByName loads state that ReadMatchedLicense then
        // reads from the same instance.
        var reader = new SmartLicenseReader();
        var matches = new List<LicenseInfo>();

        // Ask SLR for each accepted licence name first.
        foreach (var productName in _options.AcceptedLicenseNames)
        {
            try
            {
                // ReadMatchedLicense must run straight after a successful FindLicenseByName,
                // because the reader's properties describe the most recently found licence.
                if (reader.FindLicenseByName(productName))
                    matches.Add(ReadMatchedLicense(reader, productName));
            }
            catch (Exception ex)
            {
                // One failing name does not stop the others from being tried.
                _logger.LogDebug(ex, "FindLicenseByName('{Name}') threw — continuing.", productName);
            }
        }

        // Blocked wins whatever it is attached to.
        var blocked = matches.FirstOrDefault(x => x.Status == LicenseStatus.Blocked);
        // A blocked vendor record is returned without consulting the file scan at all.
        if (blocked is not null) return blocked;

        // Then an activated, valid licence, latest cover expiry first.
        var covered = matches.Where(x => x.ProductIsActivate && x.Status == LicenseStatus.Valid)
            .OrderByDescending(x => x.CoverExpiryDate ?? DateTime.MinValue).FirstOrDefault();
        // An activated, valid vendor record also skips the file scan; with two such records the
        // later cover expiry wins and records without an expiry sort last.
        if (covered is not null) return covered;

        // Reached only when no vendor record is blocked or activated and valid, for example none
        // found, deactivated or expiring soon.
        var scanned = ReadFromFileScan();

        // The scan result competes with the vendor records on equal terms: an activated
        // ExpiringSoon vendor record loses to a Valid scan result, rank 1 against rank 0.
        var best = SelectBestLicense([.. matches, scanned]);
        // SelectBestLicense drops Blocked and non-activated entries, so a blocked scan result is
        // never picked here and only reaches the caller through the return at the end.
        if (best is not null) return best;

        // A matched vendor record is reported as deactivated rather than as not found.
        if (matches.Count > 0) return matches[0] with { Status = LicenseStatus.Deactivated };

        // Here there were no vendor matches and the scan gave nothing activated, so its
        // NotActivated, Deactivated or Blocked result is returned as it is.
        return scanned;
    }

    /// <summary>Reads the activated copy SLR found for <paramref name="matchedProduct"/>.</summary>
    private LicenseInfo ReadMatchedLicense(SmartLicenseReader reader, string matchedProduct)
    {
        // A throwing or missing activation accessor counts as not activated, which leads to
        // Deactivated below.
        var productIsActivate = SafeBool(reader.ProductIsActivate) ?? false;
        var coverExpiry       = SafeDate(reader.CoverExpiryDate);
        var coverDays         = SafeInt(reader.CoverDaysToExpire);
        var coverIsSubscribe  = SafeBool(reader.CoverIsSubscribe);
        // Left nullable here so that only an explicit true marks the licence blocked; a throwing
        // accessor reads as not blocked.
        var productIsBlock    = SafeBool(reader.ProductIsBlock);
        var blockMessage      = SafeStr(reader.ProductBlockMessage);
        var blockFrom         = SafeDate(reader.ProductBlockFromDate);

        var info = new LicenseInfo(
            Status: LicenseStatus.Valid,
            ProductName: matchedProduct,
            ProductIsActivate: productIsActivate,
            RegisteredCompanyName: SafeStr(reader.ProductRegisteredToCompanyName),
            RegisteredCompanyRoc: SafeStr(reader.ProductRegisteredToCompanyROC),
            ProductSerialKey: SafeStr(reader.ProductSerialKey),
            ProductActivationDate: SafeDate(reader.ProductActivationDate),
            ProductLicenseType: SafeStr(reader.ProductLicenseType),
            ProductLicenseUserCount: SafeInt(reader.ProductLicenseUserCount),
            ProductIsBlock: productIsBlock ?? false,
            ProductBlockFromDate: blockFrom,
            ProductBlockMessage: blockMessage,
            CoverIsSubscribe: coverIsSubscribe ?? false,
            CoverSerialKey: SafeStr(reader.CoverSerialKey),
            CoverActivationDate: SafeDate(reader.CoverActivationDate),
            CoverExpiryDate: coverExpiry,
            CoverDaysToExpire: coverDays,
            CoverYearVersion: SafeInt(reader.CoverYearVersion),
            ServiceProviderName: SafeStr(reader.ServiceProviderName),
            ServiceProviderContactPerson: SafeStr(reader.ServiceProviderContactPerson),
            ServiceProviderTelephone: SafeStr(reader.ServiceProviderTelephone),
            ServiceProviderEmail: SafeStr(reader.ServiceProviderEmail),
            ServiceProviderWebSite: SafeStr(reader.ServiceProviderWebSite));

        // The checks run in order of precedence: blocked, then deactivated, then expired, then
        // expiring soon; the first match decides.
        if (productIsBlock == true)
            return info with { Status = LicenseStatus.Blocked };

        if (productIsActivate == false)
            return info with { Status = LicenseStatus.Deactivated };

        // Compared by calendar day, so a cover expiring today is not yet expired by this test.
        if (coverExpiry.HasValue && coverExpiry.Value.Date < DateTime.Today)
            return info with { Status = LicenseStatus.Expired };
        // Days remaining can expire a licence even when the expiry date is missing or still in the
        // future.
        if (coverDays.HasValue && coverDays.Value <= 0)
            return info with { Status = LicenseStatus.Expired };
        // With WarningDays 30, 30 days left gives ExpiringSoon and 31 stays Valid; 0 or fewer was
        // already caught as Expired.
        if (coverDays.HasValue && coverDays.Value <= _options.WarningDays)
            return info with { Status = LicenseStatus.ExpiringSoon };

        return info;
    }

    /// <summary>
    /// Activated, unblocked licences only: valid, then expiring soon, expired and reader
    /// error; latest cover expiry first within each.
    /// </summary>
    private static LicenseInfo? SelectBestLicense(IEnumerable<LicenseInfo> candidates) =>
        candidates.Where(x => x.ProductIsActivate && x.Status != LicenseStatus.Blocked)
            .OrderBy(x => x.Status switch
            {
                LicenseStatus.Valid => 0,
                LicenseStatus.ExpiringSoon => 1,
                LicenseStatus.Expired => 2,
                LicenseStatus.ReaderError => 3,
                _ => 4
            })
            .ThenByDescending(x => x.CoverExpiryDate ?? DateTime.MinValue)
            .FirstOrDefault();

    // ----------------------------------------------------------------------
    // Fallback: read the licence files ourselves.
    //   hash = SHA512(UTF8(serial)), serial = file name without extension and "_lic"
    //   AES, Key = bytes 0-31, IV = bytes 32-47, then GZip, then XML.
    // ----------------------------------------------------------------------

    /// <summary>
    /// Scans the configured folders for licence files. Each file decrypts with its own
    /// serial; blocked files win, then the activated product with the latest expiry,
    /// else the latest active cover. Cover expiries also feed the cover notice.
    /// </summary>
    private LicenseInfo ReadFromFileScan()
    {
        // Filled by EnumerateLicenseFiles with differing same-name copies from later folders;
        // these are used only for the cover notice, never to unlock.
        var otherCopies = new List<string>();
        var files = EnumerateLicenseFiles(otherCopies);
        // No files at all is NotActivated, as distinct from Deactivated, which means files exist
        // but none is active.
        if (files.Count == 0)
            return new LicenseInfo(LicenseStatus.NotActivated);

        var normal = new List<ScannedLicense>();
        var covers = new List<ScannedLicense>();
        // Counts files that threw and files that returned null alike, and is reported only in the
        // locked-state warning.
        var failed = 0;
        foreach (var file in files)
        {
            ScannedLicense? read;
            // Returns null when the vendor manager cannot read the file or the decrypted data has
            // no header row.
            try { read = ReadScannedLicense(file); }
            catch (Exception ex)
            {
                read = null;
                _logger.LogWarning(ex, "Licence file {File} could not be read.", Path.GetFileName(file));
            }

            if (read is null)
            {
                failed++;
                _logger.LogWarning(
                    "Licence file {File} could not be decrypted with its own file name as the key; ignored.",
                    Path.GetFileName(file));
                continue;
            }

            _logger.LogInformation(
                "Licence file {File}: {Code} \"{Description}\" activated={Activated} void={Void} blocked={Blocked} cover-for={CoverFor} cover-expiry={CoverExpiry:yyyy-MM-dd}",
                Path.GetFileName(file), read.ProductCode ?? "?", read.ProductDescription ?? "?",
                read.IsActivate, read.IsVoid, read.IsBlock, read.CoverForSerialKey ?? "-",
                read.CoverExpiryDate);

            (read.IsCover ? covers : normal).Add(read);
        }

        // A block in effect wins wherever the file sits — it outranks a valid copy.
        var block = normal.Concat(covers).FirstOrDefault(x => x.IsBlockedToday);
        // A block needs both the block flag and a from-date on or before today; a flagged file
        // without a date does not block. The block is reported with no cover, so its expiry comes
        // from the file's own modules.
        if (block is not null)
            return block.ToLicenseInfo(LicenseStatus.Blocked, null, _options.WarningDays);

        // Void files are excluded even when activated.
        var products = normal.Where(x => x.IsActive).ToList();
        var activeCovers = covers.Where(x => x.IsActive).ToList();

        if (products.Count == 0 && activeCovers.Count == 0)
        {
            _logger.LogWarning(
                "Licence scan: {Files} file(s), {Unreadable} unreadable, no activated product — SmartScheduler stays locked.",
                files.Count, failed);
            // FoundLicenseFile points at the first file in folder order; the name reads, for three
            // files, "(3 files, none active)".
            return new LicenseInfo(
                LicenseStatus.Deactivated,
                ProductName: $"SmartAcc subscription ({files.Count} file{(files.Count == 1 ? "" : "s")}, none active)",
                ProductIsActivate: false,
                FoundLicenseFile: files[0]);
        }

        ScannedLicense               best;
        ScannedLicense?              cover;
        // Each activated product is paired with the first active cover issued for its serial,
        // while its ranking expiry is the latest of all such covers, falling back to its own
        // latest module expiry.
        if (products.Count > 0)
        {
            // products with a known expiry first, latest expiry first
            var chosen = products
                .Select(p => (Product: p, Cover: activeCovers.FirstOrDefault(c => c.Covers(p)),
                              Expiry:  ExpiryFor(p, activeCovers)))
                .OrderByDescending(x => x.Expiry.HasValue)
                .ThenByDescending(x => x.Expiry ?? DateTime.MinValue)
                .First();
            (best, cover) = (chosen.Product, chosen.Cover);
        }
        else
        {
            // no product is activated: the latest active cover stands in
            var renewal = activeCovers.OrderByDescending(c => c.CoverExpiryDate ?? DateTime.MinValue).First();
            (best, cover) = (renewal, renewal);
        }

        // ToLicenseInfo turns Valid into Expired or ExpiringSoon from the chosen expiry, so a
        // scan-chosen licence can still come back expired.
        var status = best.ToLicenseInfo(LicenseStatus.Valid, cover, _options.WarningDays);

        _logger.LogInformation(
            "Licence scan: {Files} file(s), {Products} activated product(s), {Covers} active cover(s); unlocked by {Product} ({Status}).",
            files.Count, products.Count, activeCovers.Count, status.ProductName, status.Status);

        // Active cover keys count for the cover notice, including those found in other
        // copies of the same file.
        var renewalExpiries = activeCovers.Where(c => c.IsCoverKey).Select(c => c.CoverExpiryDate).ToList();
        foreach (var otherCopy in otherCopies)
        {
            ScannedLicense? extra = null;
            // Copies are decrypted directly rather than through the vendor manager; a copy that
            // fails to decrypt or parse is skipped.
            try { extra = ReadCopyWithoutVendorUi(otherCopy); }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Licence file copy {File} could not be read; ignored.", otherCopy);
            }

            // Only an active cover key from a copy counts; a copy never replaces the licence
            // already chosen above.
            if (extra is not null && extra.IsCoverKey && extra.IsActive)
            {
                renewalExpiries.Add(extra.CoverExpiryDate);
                _logger.LogInformation(
                    "Licence file {File} has another copy in {Folder} with cover-expiry={CoverExpiry:yyyy-MM-dd}; counted for the Smart Cover notice only.",
                    Path.GetFileName(otherCopy), Path.GetDirectoryName(otherCopy), extra.CoverExpiryDate);
            }
        }

        var (state, expiry, days) = CoverCheck.Evaluate(renewalExpiries, DateTime.Today, _options.WarningDays);
        // The number of cover keys from the primary scan, so the logged copy count is the total
        // minus this value.
        var otherKeys = activeCovers.Count(c => c.IsCoverKey);
        _logger.LogInformation(
            "Smart Cover: {Covers} active cover key(s), {Copies} from other copies, latest expiry {Expiry:yyyy-MM-dd}: {State}.",
            renewalExpiries.Count, renewalExpiries.Count - otherKeys, expiry, state);

        // Only the cover notice fields are added; the unlock status chosen above is kept.
        return status with { CoverState = state, LatestCoverExpiryDate = expiry, LatestCoverDaysLeft = days };
    }

    /// <summary>
    /// Lists the <c>*.encrypt</c> files at the top level of each configured folder. The
    /// first file of each name wins; a copy of the same name with different content in a
    /// later folder goes to <paramref name="otherCopies"/>.
    /// </summary>
    private List<string> EnumerateLicenseFiles(List<string> otherCopies)
    {
        // File names match case-insensitively, so LIC.encrypt and lic.encrypt in two folders are
        // treated as the same licence.
        var seen = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var firstHits = new List<string>();
        // Folder order decides which file is primary for a given name.
        foreach (var dir in _options.SearchDirectories)
        {
            // Missing folders are skipped silently; a folder that cannot be listed is skipped with
            // a debug log.
            if (!Directory.Exists(dir)) continue;
            string[] found;
            // Subfolders are not searched.
            try { found = Directory.GetFiles(dir, "*.encrypt", SearchOption.TopDirectoryOnly); }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not list licence files in {Dir}", dir);
                continue;
            }

            foreach (var file in found)
            {
                var name = Path.GetFileName(file);
                if (!seen.TryGetValue(name, out var copies))
                {
                    seen[name] = [file];
                    firstHits.Add(file); // first folder in list order wins
                    continue;
                }
                // identical copies are skipped; only a different copy counts
                if (copies.Any(k => SameContent(k, file))) continue;
                copies.Add(file);
                otherCopies.Add(file);
            }
        }

        // Only the first file of each name is returned, so a name is read for unlocking once
        // however many folders hold it.
        return firstHits;
    }

    /// <summary>Same file under two paths: same length and identical bytes (files are small).</summary>
    private static bool SameContent(string a, string b)
    {
        try
        {
            // The length test short-circuits, so file bytes are read only when the sizes match.
            return new FileInfo(a).Length == new FileInfo(b).Length &&
                   File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
        }
        catch { return true; }
    }

    /// <summary>Reads a licence file through the vendor's manager, keyed by its own serial.</summary>
    private static ScannedLicense? ReadScannedLicense(string file)
    {
        // The key comes only from the file name, so a renamed file no longer decrypts with its own
        // serial.
        var serial = SerialOf(file);

        var manager = new SmartLicenseManager();
        // The manager's LicenseInfo is read only after ReadLicenseFile reports success; on false
        // the file counts as unreadable.
        return manager.ReadLicenseFile(serial, file)
            ? FromLicenseInfo(file, serial, manager.LicenseInfo)
            : null;
    }

    /// <summary>
    /// Decrypts a copy directly and deserializes it with an XmlSerializer, without going
    /// through the vendor's licence manager.
    /// </summary>
    private static ScannedLicense? ReadCopyWithoutVendorUi(string file)
    {
        var serial = SerialOf(file);

        // SHA-512 gives 64 bytes; the first 32 form an AES-256 key and the next 16 the IV, and the
        // last 16 are unused.
        var hash = SHA512.HashData(Encoding.UTF8.GetBytes(serial));
        // Aes.Create defaults to CBC mode with PKCS7 padding, which this decryption relies on
        // since neither is set.
        using var aes = Aes.Create();
        aes.Key = hash[..32];
        aes.IV = hash[32..48];

        // The streams chain file, then decrypt, then decompress; the using declarations dispose
        // them in reverse order when the method returns.
        using var stream = File.OpenRead(file);
        using var crypto = new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var gzip   = new GZipStream(crypto, CompressionMode.Decompress);
        // A wrong key usually surfaces here as a CryptographicException, invalid GZip data or an
        // XML error, which the caller catches.
        var licence = (SerializeLicenseInfo?)LicenseXml.Value.Deserialize(gzip);
        return FromLicenseInfo(file, serial, licence);
    }

    private static string SerialOf(string file)
    {
        // For ABC_lic.encrypt this gives ABC_lic and then ABC; for ABC.encrypt it gives ABC
        // unchanged, and the suffix test ignores case.
        var serial = Path.GetFileNameWithoutExtension(file);
        return serial.EndsWith("_lic", StringComparison.OrdinalIgnoreCase)
            ? serial[..^"_lic".Length]
            : serial;
    }

    /// <summary>
    /// Building an XmlSerializer is costly, so one instance is created on first use and shared;
    /// Lazy's default mode makes that creation thread-safe.
    /// </summary>
    private static readonly Lazy<XmlSerializer> LicenseXml =
        new(() => new XmlSerializer(typeof(SerializeLicenseInfo)));

    /// <summary>
    /// Flattened view of one decrypted file, shared by the vendor-manager and direct-decryption
    /// paths so both are judged by the same rules.
    /// </summary>
    private sealed record ScannedLicense(
        string       File,
        string       SerialKey,
        string?      ProductCode,
        string?      ProductDescription,
        string?      CompanyName,
        string?      CompanyRoc,
        bool         IsActivate,
        bool         IsVoid,
        bool         IsBlock,
        DateTime?    BlockFromDate,
        string?      BlockMessage,
        DateTime?    ActivateDate,
        string?      LicenseType,
        int?         UserCount,
        bool         IsCover,
        string?      CoverForSerialKey,
        DateTime?    CoverExpiryDate,
        DateTime?    CoverActivateDate,
        int?         CoverVersion,
        DateTime?    LatestModuleExpiry)
    {
        /// <summary>Activated and not void.</summary>
        public bool IsActive => IsActivate && !IsVoid;

        /// <summary>
        /// A cover file whose product code starts with "SC-" or which carries its own
        /// cover expiry date.
        /// </summary>
        public bool IsCoverKey =>
            IsCover && (ProductCode?.StartsWith("SC-", StringComparison.OrdinalIgnoreCase) == true ||
                        CoverExpiryDate.HasValue);

        /// <summary>
        /// A vendor block-out takes effect on its own date: written on 5 September with
        /// a 6 September date, the block holds from 6 September — not on 5 September.
        /// </summary>
        public bool IsBlockedToday => IsBlock && BlockFromDate is { } from && from.Date <= DateTime.Today;

        /// <summary>The cover issued for <paramref name="product"/> (same serial key).</summary>
        public bool Covers(ScannedLicense product) =>
            IsCover && string.Equals(CoverForSerialKey, product.SerialKey, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The unlock status, using the cover's expiry when there is a cover and the
        /// latest active module expiry otherwise.
        /// </summary>
        public LicenseInfo ToLicenseInfo(LicenseStatus baseStatus, ScannedLicense? cover, int warningDays)
        {
            // A cover's expiry replaces the product's own module expiry only when the cover has
            // one; otherwise the module expiry is used.
            var expiry = cover?.CoverExpiryDate ?? LatestModuleExpiry;
            // Both ends are midnight, so the count is whole days: expiry ten days after today
            // gives 10, expiry today gives 0.
            var days = expiry is { } d ? (int)Math.Round((d.Date - DateTime.Today).TotalDays) : (int?)null;
            var status = baseStatus;
            // Only a Valid base is re-derived, so a Blocked base stays Blocked whatever the
            // expiry; with no known expiry the status stays Valid.
            if (status == LicenseStatus.Valid && days is { } left)
                status = left <= 0 ? LicenseStatus.Expired
                       : left <= warningDays ? LicenseStatus.ExpiringSoon
                                             : LicenseStatus.Valid;

            // LicenseType falls back to Subscription only when a cover was passed and the module
            // row gave no type.
            return new LicenseInfo(
                Status: status,
                ProductName: ProductDescription ?? ProductCode ?? "SmartAcc product",
                ProductIsActivate: IsActive,
                RegisteredCompanyName: CompanyName,
                RegisteredCompanyRoc: CompanyRoc,
                ProductSerialKey: SerialKey,
                ProductActivationDate: ActivateDate,
                ProductLicenseType: LicenseType ?? (cover is null ? null : "Subscription"),
                ProductLicenseUserCount: UserCount,
                ProductIsBlock: IsBlock,
                ProductBlockFromDate: BlockFromDate,
                ProductBlockMessage: BlockMessage,
                CoverIsSubscribe: cover is not null,
                CoverSerialKey: cover?.SerialKey,
                CoverActivationDate: cover?.CoverActivateDate,
                CoverExpiryDate: expiry,
                CoverDaysToExpire: days,
                CoverYearVersion: cover?.CoverVersion,
                FoundLicenseFile: File);
        }
    }

    /// <summary>Latest expiry of the covers for the product, else its latest module expiry.</summary>
    private static DateTime? ExpiryFor(ScannedLicense product, IEnumerable<ScannedLicense> covers) =>
        covers.Where(c => c.Covers(product)).Select(c => c.CoverExpiryDate).Max() ?? product.LatestModuleExpiry;

    /// <summary>Maps the header and module tables of one decrypted licence file.</summary>
    private static ScannedLicense? FromLicenseInfo(string file, string serial, SerializeLicenseInfo? licence)
    {
        // Both tables come from the deserialized file; either may be missing.
        var header = licence?.AcLicenseInfo;
        var modules = licence?.AcLicenseInfoModuleH;
        // Null here makes the caller count the file as unreadable.
        if (header is null || header.Rows.Count == 0) return null;

        // Only the first header row is used; any further rows are ignored.
        DataRow product = header.Rows[0];
        var moduleRows = modules is null ? [] : modules.Rows.Cast<DataRow>().ToArray();
        // The first active module row, else the first module row.
        var activeModules = moduleRows.Where(r => Flag(r, "Active")).ToArray();
        // With no module rows moduleRow is null, and the module-based fields below come out null.
        DataRow? moduleRow = activeModules.FirstOrDefault() ?? moduleRows.FirstOrDefault();

        var productCode = Str(product, "Productcode");
        // A file is a cover when its product code starts with SC- or any module row is named Smart
        // Cover, active or not.
        var cover = productCode?.StartsWith("SC-", StringComparison.OrdinalIgnoreCase) == true ||
                    moduleRows.Any(r => string.Equals(Str(r, "AcLicenseModuleHID"), "Smart Cover",
                        StringComparison.OrdinalIgnoreCase));

        // The serial in the file wins over the one taken from its file name, so Covers matches
        // against the file's own serial when present.
        return new ScannedLicense(
            File:               file,
            SerialKey:          Str(product, "SerialKey") ?? serial,
            ProductCode:        productCode,
            ProductDescription: Str(product, "ProductDescription") ?? Str(moduleRow, "AcLicenseModuleHID"),
            CompanyName:        Str(product, "CompanyName"),
            CompanyRoc:         Str(product, "CompanyRoc"),
            IsActivate:         Flag(product, "IsActivate"),
            IsVoid:             Flag(product, "IsVoid"),
            IsBlock:            Flag(product, "IsBlock"),
            BlockFromDate:      Date(product, "BlockFromDate"),
            BlockMessage:       Str(product, "BlockMessage"),
            ActivateDate:       Date(product, "ActivateDate"),
            LicenseType:        Str(moduleRow, "LicenseType"),
            UserCount:          Int(moduleRow, "NumberOfUser"),
            IsCover:            cover,
            CoverForSerialKey:  Str(product, "CoverForSerialKey"),
            CoverExpiryDate:    Date(product, "CoverExpiryDate"),
            CoverActivateDate:  Date(product, "CoverActivateDate"),
            CoverVersion:       Int(product, "CoverVersion"),
            LatestModuleExpiry: activeModules.Select(r => Date(r, "ModuleExpiryDate")).Max());
    }

    private static string? Str(DataRow? row, string column)
    {
        // A missing column is treated like an empty value, so older files without a column still
        // map.
        if (row is null || !row.Table.Columns.Contains(column)) return null;
        var value = row[column];
        if (value is null || value is DBNull) return null;
        var text = value.ToString()?.Trim();
        // Values that are empty or only whitespace become null, so the ?? fallbacks above apply to
        // them.
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>Flags are "Y" or "N".</summary>
    private static bool Flag(DataRow? row, string column) =>
        string.Equals(Str(row, column), "Y", StringComparison.OrdinalIgnoreCase);

    private static int? Int(DataRow? row, string column)
    {
        if (row is null || !row.Table.Columns.Contains(column)) return null;
        var value = row[column];
        if (value is null || value is DBNull) return null;
        // Boxed ints are taken directly; any other value goes through its text, so a long 5
        // becomes 5 and text that does not parse becomes null.
        return value is int i ? i : int.TryParse(value.ToString(), out var n) ? n : null;
    }

    /// <summary>Dates before the year 1900 count as no date.</summary>
    private static DateTime? Date(DataRow? row, string column)
    {
        // Dates before 1900, such as DateTime.MinValue, are treated as no date, as in SafeDate.
        if (row is null || !row.Table.Columns.Contains(column)) return null;
        var value = row[column];
        if (value is DateTime d) return d.Year < 1900 ? null : d;
        // Text dates are parsed with the current culture's format rules.
        if (value is null || value is DBNull || !DateTime.TryParse(value.ToString(), out var parsed))
            return null;
        return parsed.Year < 1900 ? null : parsed;
    }

    // ----------------------------------------------------------------------
    // Safe accessors — each read from SLR.SmartLicenseReader is wrapped on its
    // own, so a throwing accessor yields null.
    // ----------------------------------------------------------------------

    private static string? SafeStr(Func<string> get)
    {
        // Each accessor is wrapped on its own, so one throwing property leaves the rest of the
        // record intact.
        try   { return get(); }
        catch { return null; }
    }

    private static int? SafeInt(Func<int> get)
    {
        try   { return get(); }
        catch { return null; }
    }

    private static bool? SafeBool(Func<bool> get)
    {
        try   { return get(); }
        catch { return null; }
    }

    private static DateTime? SafeDate(Func<DateTime> get)
    {
        try
        {
            var d = get();
            // Placeholder dates before 1900 from the reader become null, matching the Date helper
            // used for files.
            return d.Year < 1900 ? null : d;
        }
        catch { return null; }
    }
}
