/*
 * Entity Framework Core context that exposes driver metadata rows (DdInfo, mapped to the "Ecgs"
 * table) and answers lookup, support-check and paged listing queries against them. Each public
 * method starts from the DdInfos set and narrows it by composing LINQ operators on an IQueryable,
 * so nothing hits the database until ToList, ToArray, Any, FirstOrDefault or Count runs.
 * GetDdInfos chains scope, free-text search, token filters, sorting and paging in that order.
 * CheckIfDriverIsSupported reuses the same scope restriction and the private
 * GTIN/firmware/hardware matcher that SearchUnique uses.
 */
using DDStoreApi.Models;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace DDStoreApi.Database;

public class DDMetaInfosContext : DbContext
{
    public DDMetaInfosContext(DbContextOptions<DDMetaInfosContext> options)
        : base(options)
    {
    }

    public DbSet<DdInfo> DdInfos { get; set; }

    /// <summary>
    /// Searches the whole table with no scope restriction and delegates the matching rules to
    /// SearchUniqueInQuery.
    /// </summary>
    public List<DdInfo> SearchUnique(string gtin, string fwVersion, string hwVersion)
    {
        var entity = DdInfos;
        var sq = from ddInfo in entity select ddInfo;

        return SearchUniqueInQuery(sq, gtin, fwVersion, hwVersion);
    }
    private List<DdInfo> SearchUniqueInQuery(IQueryable<DdInfo> ddInfos, string gtin, string fwVersion, string hwVersion)
    {
        // A firmware value of "latest" (any casing) restricts to rows flagged IsLatestFW and then
        // clears fwVersion, so the branches below treat it as if no firmware was given; e.g. fw
        // "Latest", hw "" returns every latest-firmware row matching the GTIN.
        if (!string.IsNullOrEmpty(fwVersion) && fwVersion.Equals("latest", StringComparison.InvariantCultureIgnoreCase))
        {
            ddInfos = ddInfos.Where(di => di.IsLatestFW);
            fwVersion = string.Empty;
        }
        if (string.IsNullOrEmpty(fwVersion) && string.IsNullOrEmpty(hwVersion))
        {
            // In every branch, a row matches the GTIN if either its gtin or its AlternateGtin
            // equals the argument.
            return ddInfos.Where(ddInfo => ddInfo.gtin.Equals(gtin) || ddInfo.AlternateGtin.Equals(gtin)).ToList();
        }
        else if (string.IsNullOrEmpty(fwVersion) && !string.IsNullOrEmpty(hwVersion))
        {
            return ddInfos.Where(ddInfo => (ddInfo.gtin.Equals(gtin) || ddInfo.AlternateGtin.Equals(gtin)) && ddInfo.hwVersion.Equals(hwVersion)).ToList();
        }
        else if (!string.IsNullOrEmpty(fwVersion) && string.IsNullOrEmpty(hwVersion))
        {
            return ddInfos.Where(ddInfo => (ddInfo.gtin.Equals(gtin) || ddInfo.AlternateGtin.Equals(gtin)) && ddInfo.fwVersion.Equals(fwVersion)).ToList();
        }
        else if (!string.IsNullOrEmpty(fwVersion) && !string.IsNullOrEmpty(hwVersion))
        {
            // With both versions given, an exact match is tried first. If there is none, the
            // search falls back to firmware only and keeps just the row with the highest
            // hwVersion. E.g. no row has hw "2" but rows with hw "1" and "3" share the firmware,
            // so only the "3" row is returned.
            var resultList = ddInfos.Where(ddInfo => (ddInfo.gtin.Equals(gtin) || ddInfo.AlternateGtin.Equals(gtin)) && ddInfo.fwVersion.Equals(fwVersion) && ddInfo.hwVersion.Equals(hwVersion)).ToList();
            if (resultList != null && resultList.Count > 0)
            {
                return resultList;
            }
            resultList = ddInfos.Where(ddInfo => (ddInfo.gtin.Equals(gtin) || ddInfo.AlternateGtin.Equals(gtin)) && ddInfo.fwVersion.Equals(fwVersion)).ToList();
            if (resultList.Count == 0 || resultList.Count == 1)
            {
                return resultList;
            }
            return [resultList.OrderBy(d => d.hwVersion).Last()];
        }
        return [];
    }
    public DdInfo SearchUniqueBasicCode(string basicCode, string brand)
    {
        var entity = DdInfos;
        var sq = from ddInfo in entity select ddInfo;

        // Returns the first row matching both basic code and brand, or null when none does; scope
        // is not applied here.
        return sq.FirstOrDefault(ddInfo => ddInfo.basicCode.Equals(basicCode) && ddInfo.Brand.Equals(brand));
    }
    /// <summary>
    /// Reports whether the described driver exists within the given scope. The identifying field is
    /// chosen by priority: a positive Id, then a GTIN that parses to a positive number, then a
    /// modelId that parses to a positive number; if none qualifies, the result is false.
    /// </summary>
    public bool CheckIfDriverIsSupported(DdInfo driverMetaInfo, string scope)
    {
        try
        {
            var entity = DdInfos;
            var sq = from ddInfo in entity select ddInfo;
            sq = Scopeing(sq, scope);

            if (driverMetaInfo.Id > 0)
            {
                return sq.Any(ddInfo => ddInfo.Id == driverMetaInfo.Id);
            }
            else if (!string.IsNullOrEmpty(driverMetaInfo.gtin) && long.Parse(driverMetaInfo.gtin) > 0)
            {
                // Goes through SearchUniqueInQuery on the scoped query, so the "latest" firmware
                // handling and the hardware-version fallback apply here too.
                var list = SearchUniqueInQuery(sq, driverMetaInfo.gtin, driverMetaInfo.fwVersion, driverMetaInfo.hwVersion);
                return (list.Count > 0);
            }
            else if (!string.IsNullOrEmpty(driverMetaInfo.modelId) && int.Parse(driverMetaInfo.modelId) > 0)
            {
                return sq.Any(ddInfo => ddInfo.modelId == driverMetaInfo.modelId);
            }

            // Any exception, such as a parse failure on a non-numeric GTIN or modelId, is
            // swallowed and reported as false.
            return false;
        }
        catch (Exception)
        {
        }

        return false;
    }
    public List<DdInfo> SearchNaed(string naed)
    {
        return DdInfos.Where(ddInfo => ddInfo.naed.Equals(naed)).ToList();
    }
    public List<DdInfo> SearchModelId(string modelId)
    {
        return DdInfos.Where(ddInfo => ddInfo.modelId.Equals(modelId)).ToList();
    }
    /// <summary>
    /// The order matters: scope, search and filters narrow the rows first. Sorting must come before
    /// pagination so Skip/Take page through a deviceTypeName ordering.
    /// </summary>
    public DdInfo[] GetDdInfos(int offset, int limit, string? search, string? filter, string scope)
    {
        var entity = DdInfos;
        var sq = from ddInfo in entity select ddInfo;

        sq = Scopeing(sq, scope);
        sq = Searching(sq, search);
        sq = Filtering(sq, filter);
        sq = Sorting(sq);
        sq = Pagination(sq, offset, limit);

        return sq.ToArray();
    }

    /// <summary>
    /// Scope matching ignores case. Any unrecognised value falls back to the PC scope, and a null
    /// scope throws on ToLower.
    /// </summary>
    private IQueryable<DdInfo> Scopeing(IQueryable<DdInfo> ddInfos, string scope)
    {
        switch (scope.ToLower())
        {
            case "all":
                return ddInfos;
            case "pc":
                return ddInfos.Where(di => di.scopePC);
            case "cloud":
                return ddInfos.Where(di => di.scopeCloud);
            case "field":
                return ddInfos.Where(di => di.scopeField);
            default:
                return ddInfos.Where(di => di.scopePC);
        }
    }

    private static IQueryable<DdInfo> Pagination(IQueryable<DdInfo> ddInfos, int offset, int limit)
    {
        // A negative offset turns paging off and returns every row. Otherwise offset 20, limit 10
        // yields the 21st to 30th rows.
        if (offset < 0) { return ddInfos; }

        return ddInfos = ddInfos.Skip(offset).Take(limit);
    }

    private static IQueryable<DdInfo> Sorting(IQueryable<DdInfo> ddInfos)
    {
        return ddInfos = ddInfos.OrderBy(di => di.deviceTypeName);
    }

    private static IQueryable<DdInfo> Searching(IQueryable<DdInfo> ddInfos, string? search)
    {

        if (string.IsNullOrEmpty(search)) { return ddInfos; }

        // Each space-separated term adds its own Where, so terms are ANDed. A single term may
        // match any of the seven columns as a SQL LIKE substring; e.g. "led 123" needs "led"
        // somewhere and "123" somewhere.
        var subSearches = search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var subSearch in subSearches)
        {
            ddInfos = ddInfos.Where(di =>
            EF.Functions.Like(di.basicCode, $"%{subSearch}%") ||
            EF.Functions.Like(di.AlternateBc, $"%{subSearch}%") ||
            EF.Functions.Like(di.deviceTypeName, $"%{subSearch}%") ||
            EF.Functions.Like(di.gtin, $"%{subSearch}%") ||
            EF.Functions.Like(di.AlternateGtin, $"%{subSearch}%") ||
            EF.Functions.Like(di.naed, $"%{subSearch}%") ||
            EF.Functions.Like(di.modelId, $"%{subSearch}%")
            );
        }

        return ddInfos;
    }
    private static IQueryable<DdInfo> Filtering(IQueryable<DdInfo> ddInfos, string? filter)
    {
        if (string.IsNullOrEmpty(filter)) { return ddInfos; }

        // Tokens are normalised by removing spaces, lowercasing and splitting on commas; e.g.
        // "LED, Dali" becomes ["led","dali"].
        var filterValues = filter.Replace(" ", string.Empty).ToLower().Split(',', StringSplitOptions.RemoveEmptyEntries);

        var interfaceFilters = GetInterfaceFilters(filterValues);
        // GetInterfaceFilters returns either nothing or exactly five entries. A row passes if its
        // interfaceType contains any requested interface, or, when "box" was requested, if BoxQty
        // exceeds 1.
        if (interfaceFilters.Length == 5)
        {
            ddInfos = ddInfos.Where(di => di.interfaceType.Contains(interfaceFilters[0])
                                       || di.interfaceType.Contains(interfaceFilters[1])
                                       || di.interfaceType.Contains(interfaceFilters[2])
                                       || di.interfaceType.Contains(interfaceFilters[3])
                                       || (interfaceFilters[4] != null && di.BoxQty > 1));
        }

        var ecgTypeFilters = GetEcgTypeFilters(filterValues);
        if (ecgTypeFilters.Length > 0)
        {
            // Requested ECG types are ORed and compared exactly against ecgType.
            ddInfos = ddInfos.Where(di => ecgTypeFilters.Contains(di.ecgType));
        }

        var doorFilters = GetIndoorOutdoorFilters(filterValues);
        // Only applied when exactly one of indoor/outdoor was requested, matching DriverType "i"
        // or "o".
        if (doorFilters.Length == 1)
        {
            ddInfos = ddInfos.Where(di => doorFilters[0] == di.DriverType);
        }

        // Runs a COUNT against the database on the query built so far. The latest-firmware
        // restriction applies only when more than one row remains, so a single match survives even
        // if it is not flagged latest.
        if (filterValues.Contains("latestfw") && ddInfos.Count() > 1)
        {
            ddInfos = ddInfos.Where(di => di.IsLatestFW);
        }

        return ddInfos;
    }
    /// <summary>
    /// Returns the recognised ECG types in the fixed order led, hid, fluo, collapsing repeated
    /// tokens.
    /// </summary>
    private static string[] GetEcgTypeFilters(string[] filterValues)
    {
        var ecgTypeFilters = new string[] { "led", "hid", "fluo" };
        var ecgTypeList = new List<string>();

        foreach (var ecgTypeFilter in ecgTypeFilters)
        {
            if (filterValues.Contains(ecgTypeFilter) && !ecgTypeList.Contains(ecgTypeFilter))
            {
                ecgTypeList.Add(ecgTypeFilter);
            }
        }

        return [.. ecgTypeList];
    }
    private static string[] GetInterfaceFilters(string[] filterValues)
    {
        var interfaceFilters = new string[] { "dali", "nfc", "otprog", "inv" };
        var filterList = new List<string>(interfaceFilters.Length + 1);

        foreach (var interfaceFilter in interfaceFilters)
        {
            if (filterValues.Contains(interfaceFilter) && !filterList.Contains(interfaceFilter))
            {
                filterList.Add(interfaceFilter);
            }
        }

        var boxFilter = filterValues.Contains("box");
        // With neither an interface nor "box" requested, the empty result tells Filtering to skip
        // this filter.
        if (filterList.Count == 0 && !boxFilter)
        {
            return [];
        }

        // Unused slots are padded with "xxxx" so Filtering can always index four interface
        // entries; e.g. "nfc,box" gives ["nfc","xxxx","xxxx","xxxx"," "].
        while (filterList.Count < interfaceFilters.Length)
        {
            filterList.Add("xxxx");
        }
        // The fifth entry signals the box request: non-null when "box" was given, null otherwise,
        // which Filtering tests.
        filterList.Add(boxFilter ? " " : null);
        return [.. filterList];
    }

    private static string[] GetIndoorOutdoorFilters(string[] filterValues)
    {
        var indoorFiltersExists = filterValues.Contains("indoor");
        var outdoorFiltersExists = filterValues.Contains("outdoor");
        // XOR: requesting both indoor and outdoor, or neither, yields no filter.
        if (indoorFiltersExists ^ outdoorFiltersExists)
        {
            if (indoorFiltersExists)
            {
                return ["i"];
            }
            if (outdoorFiltersExists)
            {
                return ["o"];
            }
        }
        return [];
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DdInfo>(entity =>
        {
            // Maps the DdInfo entity onto the "Ecgs" table instead of a table named after the
            // DbSet.
            entity.ToTable("Ecgs");
        });
    }

}
