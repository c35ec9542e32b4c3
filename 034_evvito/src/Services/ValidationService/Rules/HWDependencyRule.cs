/*
 * Detects hardware resources that are claimed by more than one enabled feature. Constants whose
 * names start with $HWResource are parsed into HWDependency records. A map from each feature name
 * to its .en flag is built once, and the records are grouped by their Uses field. Within a group,
 * every enabled record after the first posts an HWAllocationError.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class HWDependencyRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        var hwDeps = GetAllHWDeps(context);
        var featureEnabledMap = GetFeatureEnabledStatus(hwDeps, context);

        ValidateIndividualUses(messageStore, hwDeps, featureEnabledMap);
    }

    private void ValidateIndividualUses(IDiagnosticMessageStore messageStore, IEnumerable<HWDependency> hwDeps, Dictionary<string, bool> featureEnabledMap)
    {
        // GroupBy keeps the source order, so the first enabled record in constant order is the one
        // that passes without an error.
        var uses = hwDeps.GroupBy(hw => hw.Uses);
        foreach (var group in uses)
        {
            ValidateSingleHWDependency(messageStore, group, featureEnabledMap);
        }
    }

    private void ValidateSingleHWDependency(IDiagnosticMessageStore messageStore, IEnumerable<HWDependency> group, Dictionary<string, bool> featureEnabledMap)
    {
        var foundUsage = false;
        foreach (var dep in group)
        {
            // Example: three enabled records share a Uses value; the first sets foundUsage and the
            // other two post one error each.
            if (GetFeatureEnabledStatus(dep, featureEnabledMap))
            {
                if (foundUsage)
                {
                    messageStore.PostDiagnosticMessage(new HWAllocationError(null));
                    continue;
                }
                foundUsage = true;
            }
        }
    }

    private bool GetFeatureEnabledStatus(HWDependency hWDependency, Dictionary<string, bool> featureEnabledMap)
    {
        // A cur record whose Text is LedSet counts as enabled when cur.en is false, the inverse of
        // every other record.
        if((hWDependency.FeatureName == "cur") && (hWDependency.Text == "LedSet"))
        {
            return !featureEnabledMap[hWDependency.FeatureName];
        }
        return featureEnabledMap[hWDependency.FeatureName];
    }

    private IEnumerable<HWDependency> GetAllHWDeps(ValidationContext context)
    {
        // The query is deferred, so the constants are parsed again each time it is enumerated:
        // once while the map is built and once while the records are grouped.
        return context.Constants
            .Where(c => c.Name.StartsWith("$HWResource"))
            .Select(c => new HWDependency(c.Value));
    }

    private Dictionary<string, bool> GetFeatureEnabledStatus(IEnumerable<HWDependency> hwDeps, ValidationContext context)
    {
        var enabledStatusMap = new Dictionary<string, bool>();
        var fNames = hwDeps.Select(hw => hw.FeatureName).Distinct();
        foreach (var fName in fNames)
        {
            enabledStatusMap.Add(fName, IsFeatureEnabled(fName, context));
        }
        return enabledStatusMap;
    }
    private bool IsFeatureEnabled(string fName, ValidationContext context)
    {
        var enableName = fName + ".en";
        return context.PropertyIsTrueOrDefault(enableName, false);
    }
}

public class HWDependency
{
    public string Uses { get; }
    public string FeatureName { get; }
    public string Text { get; }
    public int Prio { get; }

    public HWDependency(string resource)
    {
        // Fields come in the order Uses|FeatureName|Prio|Text, and empty entries are dropped first
        // so doubled separators do not shift positions; fewer than four parts, or a Prio that is
        // not an integer, throws.
        var parts = resource.Split('|', StringSplitOptions.RemoveEmptyEntries);
        Uses = parts[0];
        FeatureName = parts[1];
        Prio = int.Parse(parts[2]);
        Text = parts[3];
    }

    public override string ToString()
    {
        return $"{Uses} {FeatureName} {Prio}";
    }
}
