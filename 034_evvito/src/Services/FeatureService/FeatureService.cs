/*
 * Serves a driver's features within a project: reading them, choosing which are selected for
 * partial programming, and filtering them to the current operating mode. Most public methods first
 * confirm that project and driver exist and throw if not. The selection methods load the driver's
 * features, index them by name, change their Programming flags in memory and write them back only
 * if at least one feature stays selected. Selecting or deselecting expands a feature into the
 * names in its comma-separated FeatureDependencies, with the feature named "om" handled
 * separately. Unknown feature names and the minimum-selection failure are collected as
 * DiagnosticMsg entries and returned rather than thrown.
 */
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.ProjectService;

namespace evvito.Services.FeatureService
{
    public class FeatureService : IFeatureService
    {
        private readonly IFeatureDatabaseService _dbService;
        private readonly IOperatingModeService _operatingModeService;

        public FeatureService(IFeatureDatabaseService dbService, IOperatingModeService operatingModeService)
        {
            _dbService = dbService;
            _operatingModeService = operatingModeService;
        }

        public Feature GetFeature(long projectId, long driverId, long featureId)
        {
            CheckProjectAndDriverExistence(projectId, driverId);
            // The database result is returned unchecked, unlike GetPropertiesFromFeature, which
            // throws when no feature is found.
            return _dbService.GetDriverFeature(projectId, driverId, featureId);
        }
        /// <inheritdoc />
        public IEnumerable<Feature> GetFeatures(long projectId, long driverId)
        {
            CheckProjectAndDriverExistence(projectId, driverId);
            return _dbService.GetDriverFeatures(projectId, driverId);
        }

        /// <inheritdoc />
        public void UpdateFeatures(IEnumerable<Feature> features)
        {
            // No existence check here; the features are passed on as given.
            _dbService.UpdateFeatures(features);
        }

        /// <inheritdoc />
        public IEnumerable<string> GetPropertiesFromFeature(long projectId, long driverId, long featureId)
        {
            CheckProjectAndDriverExistence(projectId, driverId);
            var feature = _dbService.GetDriverFeature(projectId, driverId, featureId);
            if (feature is null)
                throw new FeatureForDriverNotFoundException(projectId, featureId);
            return feature.GetPropertiesRefNames();
        }

        /// <inheritdoc />
        public string GetProgrammingSelections(long projectId, long driverId)
        {
            CheckProjectAndDriverExistence(projectId, driverId);
            var features = _dbService.GetDriverFeatures(projectId, driverId);
            // Joins the names of selected features in the order the database service yields them:
            // led (selected), cur (not), tw (selected) gives "led,tw".
            return string.Join(",", features.Where(f => f.Programming).Select(f => f.Name));
        }

        /// <inheritdoc />
        public DiagnosticMsg[] SetProgrammingSelection(long projectId, long driverId, string featureName, bool programming)
        {
            var warnings = new List<DiagnosticMsg>();
            CheckProjectAndDriverExistence(projectId, driverId);
            var features = _dbService.GetDriverFeatures(projectId, driverId);
            //build a search index
            var featureMap = features.ToDictionary(f => f.Name);
            //change the selection state
            SetSinglePartialProgramming(featureName.ToLower(), programming, warnings, featureMap);
            //check fullfillment of minimal requirements for Partial Programming
            if (CheckMinPartialProgramming(warnings, features))
            {
                // Nothing is written when no feature would remain selected; the returned warnings
                // then include PartialProgrammingMinSelectionError.
                _dbService.UpdateFeatures(features);
            }
            return warnings.ToArray();
        }
        /// <inheritdoc />
        public void SetSinglePartialProgramming(string featureName, bool programming, List<DiagnosticMsg> warnings,
            Dictionary<string, Feature> featureMap)
        {
            // A name missing from the map is reported as FeatureNotFoundError instead of being
            // thrown.
            if(featureMap.TryGetValue(featureName, out var feature))
            {
                if (feature.LockProgramming)
                {
                    //lock could have been triggered by other feature changes, so silently fail
                    return;
                }
                var selectedFeatureSet = new HashSet<string>(featureMap.Count);
                if (programming)
                {
                    // The single name goes through the same expansion as a comma list, so the
                    // feature, its dependency names and, for "om", its dependent features all
                    // become selected.
                    CollectProgrammingFeatures(warnings, selectedFeatureSet, feature.Name, featureMap);
                }
                else
                {
                    // Deselecting clears the feature together with the names in its
                    // FeatureDependencies, and "om" too if any of them is one of om's
                    // dependencies.
                    DeselectProgrammingFeatures(warnings,selectedFeatureSet, feature.Name, featureMap);
                }
                foreach (var fName in selectedFeatureSet)
                {
                    // Dependency names that are not features of this driver are skipped.
                    if (featureMap.TryGetValue(fName, out var f))
                    {
                        f.Programming = programming;
                    }
                }  
            }
            else
            {
                warnings.Add(new FeatureNotFoundError(featureName));
            }
        }
        /// <summary>
        /// Checks and warns if no feature is selected for programming
        /// in case of partial programming at least one feature must be selected
        /// </summary>
        /// <returns>true, all good, false missing minimum selection</returns>
        private bool CheckMinPartialProgramming(List<DiagnosticMsg> warnings, IEnumerable<Feature> features)
        {
            // An empty feature list also fails this check, because All is true for an empty
            // sequence.
            if (features.All(f => f.Programming == false))
            {
                warnings.Add(new PartialProgrammingMinSelectionError());
                return false; 
            }

            return true;
        }

        /// <inheritdoc />
        public DiagnosticMsg[] SetProgrammingSelections(long projectId, long driverId, string selectedFeatures)
        {
            // A blank list is rejected before any existence check or database access.
            if ((string.IsNullOrWhiteSpace(selectedFeatures)))
            {
                return new DiagnosticMsg[] { new PartialProgrammingMinSelectionError() };
            }

            var warnings = new List<DiagnosticMsg>();
            CheckProjectAndDriverExistence(projectId, driverId);
            var features = _dbService.GetDriverFeatures(projectId, driverId);
            //build a search index
            var featureMap = features.ToDictionary(f => f.Name);
            //change the selection state
            SetProgrammingSelection(warnings, featureMap, selectedFeatures);
            //check fullfillment of minimal requirements for Partial Programming
            if (CheckMinPartialProgramming(warnings, features))
            {
                _dbService.UpdateFeatures(features);
            }
            return warnings.ToArray();
        }

        /// <inheritdoc />
        public void SetProgrammingSelection(List<DiagnosticMsg> warnings, Dictionary<string, Feature> featureMap,
            string selectedFeatures)
        {
            //compute a selection round trip, also performing sanity checks on the feature selection for partial programming
            var selectedFeatureSet = new HashSet<string>(featureMap.Count);
            // Unknown names in the comma list add FeatureNotFoundError through
            // GetSelectedFeatures.
            CollectProgrammingFeatures(warnings, selectedFeatureSet, selectedFeatures, featureMap);
            //update any locked state, also set unselected features
            foreach (var feature in featureMap.Values)
            {
                if (!feature.LockProgramming)//do not handle locked features
                {
                    // Each unlocked feature ends up selected exactly when its name is in the
                    // expanded set, so leaving a name out deselects it; locked features keep their
                    // state.
                    feature.Programming = selectedFeatureSet.Contains(feature.Name);
                }
            }
        }

        //retrieve a hashset of feature + its dependencies for OpMode + Features
        //this algorithm is also used by the Kernel-Task calculation UI
        private void CollectProgrammingFeatures(List<DiagnosticMsg> warnings, HashSet<string> selectedFeatureSet,
            string selectedFeatures, Dictionary<string, Feature> featureMap)
        {
            // GetSelectedFeatures is a lazy iterator, so its lookups and warnings run each time
            // selectedFeatureList is enumerated below.
            var selectedFeatureList = GetSelectedFeatures(warnings, selectedFeatures, featureMap);
            // SingleOrDefault throws InvalidOperationException if "om" appears more than once in
            // the list.
            var opModeDependencies = GetOpModeDependencies(selectedFeatureList.SingleOrDefault(f => f.Name == "om"), featureMap);
            // Example: selecting "om" with FeatureDependencies "led,cur" yields om, led and cur;
            // led's and cur's own dependency names are then added, while om's are reached only
            // through those two features.
            var programmingFeatures = selectedFeatureList.Concat(opModeDependencies).Distinct();
            SetProgrammingFeaturesAndItsDependencies(warnings, programmingFeatures, selectedFeatureSet);
        }

        private void DeselectProgrammingFeatures(List<DiagnosticMsg> warnings, HashSet<string> selectedFeatureSet,
            string selectedFeatures, Dictionary<string, Feature> featureMap)
        {
            var selectedFeatureList = GetSelectedFeatures(warnings, selectedFeatures, featureMap);
            SetProgrammingFeaturesAndItsDependencies(warnings, selectedFeatureList, selectedFeatureSet);
            // Example: om depends on "led,cur" and the set holds cur, so Overlaps is true and om
            // is deselected as well.
            if (CheckIfOpModeNeedsDeselected(selectedFeatureSet, featureMap)) 
            {
               selectedFeatureSet.Add("om");//these features might not be deselected, if 'om' depends on them
            }
        }

        private bool CheckIfOpModeNeedsDeselected (HashSet<string> selectedFeatureSet, Dictionary<string, Feature> featureMap)
        {
            if (featureMap.TryGetValue("om", out var opMode))
            {
                var dependencies = opMode.FeatureDependencies.Split(',', StringSplitOptions.RemoveEmptyEntries);
                return selectedFeatureSet.Overlaps(dependencies);
            }
            return false;
        }

        private void SetProgrammingFeaturesAndItsDependencies(List<DiagnosticMsg> warnings,  IEnumerable<Feature> programmingFeatures, HashSet<string> selectedFeatureSet)
        {
            foreach (var f in programmingFeatures)
            {
                selectedFeatureSet.Add(f.Name);
                if (f.Name != "om")//selected op-mode must not be added as dependency
                {
                    // Only direct dependency names are added; names found this way are not
                    // expanded further.
                    AddDependencies(selectedFeatureSet, f.FeatureDependencies);
                }
            }
        }

        private void AddDependencies(HashSet<string> selectedFeatureSet, string featureDependencies)
        {
            // Null, empty or whitespace dependency strings add nothing.
            if(string.IsNullOrWhiteSpace(featureDependencies))
                return;
            // RemoveEmptyEntries drops the blank in "led,,cur"; names are not trimmed, so " cur"
            // stays distinct from "cur".
            var dependencies = featureDependencies.Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (var dependency in dependencies)
            {                        
                selectedFeatureSet.Add(dependency);
            }
        }

        private IEnumerable<Feature> GetOpModeDependencies(Feature? opMode, Dictionary<string, Feature> featureMap)
        {
            if (opMode != null)
            {
                return GetDependendFeatures(opMode, featureMap);
            }
            return Array.Empty<Feature>();
        }

        private IEnumerable<Feature> GetSelectedFeatures(List<DiagnosticMsg> warnings, string selectedFeatures, Dictionary<string, Feature> featureMap)
        {
            // The input is lowercased and split on commas without trimming, so "LED,cur" looks up
            // "led" and "cur".
            var selectedFeatureNames = selectedFeatures.ToLower().Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (var fName in selectedFeatureNames)
            {
                if (featureMap.TryGetValue(fName, out var f))
                {
                    yield return f;
                }
                else
                {
                    warnings.Add(new FeatureNotFoundError(fName));
                }
            }
        }

        private IEnumerable<Feature> GetDependendFeatures(Feature feature, Dictionary<string, Feature> featureMap)
        {
            // The feature's own name is excluded; a dependency name missing from featureMap makes
            // the indexer throw KeyNotFoundException once the result is enumerated.
            return feature.FeatureDependencies.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Where(n => n != feature.Name).Select(n => featureMap[n]);
        }

        /// <summary>
        /// returns all features of the current op mode
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="driverId"></param>
        /// <returns>all fucntional sensible features</returns>
        public IEnumerable<Feature> GetCurrentOperatingModeFeatures(long projectId, long driverId)
        {
            var currentOperatingMode = _operatingModeService.GetCurrentOperatingMode(projectId, driverId);
            var opModeFeatureNames = currentOperatingMode.GetAvailableFeatureRefNames();
            var allBaseFeaturesets = _dbService.GetDriverFeatures(projectId, driverId);

            var opModeFeatures = new Dictionary<string, int>(10);//creates initial capacity
            foreach (var str in opModeFeatureNames)
            {
                // Entries have the form name or name:count: "sd:2" gives sd with InstanceCount 2
                // and "led" gives 1; a non-numeric count makes int.Parse throw FormatException,
                // and a repeated name makes Add throw.
                var split = str.Split(':');
                var instanceCount = 1;
                if (split.Length == 2)
                {
                    instanceCount = int.Parse(split[1]);
                }

                opModeFeatures.Add(split[0], instanceCount);
            }

            // Lazy: FeatureFilter, which also writes InstanceCount onto each matching feature,
            // runs every time res is enumerated, here up to twice.
            var res = allBaseFeaturesets.Where(x => FeatureFilter(x, opModeFeatures));

            if (DetectDifferentFeatureset4IndependentChannels(currentOperatingMode))
            {
                // Indexing throws KeyNotFoundException if a feature named in the case below (sd,
                // pd or ast) is not among the filtered features.
                var hack = res.ToDictionary(f => f.Name);
                switch (currentOperatingMode.Name)
                {
                    case "astro_sd_ast":
                        hack["sd"].DisabledChannels = "1";
                        break;
                    
                    case "astro_pd_ast":
                        hack["pd"].DisabledChannels = "1";
                        break;
                    
                    case "sd_ast":
                        hack["sd"].DisabledChannels = "1";
                        hack["ast"].DisabledChannels = "0";
                        break;
                    
                    case "sdi_ast":
                        hack["sd"].DisabledChannels = "1";
                        hack["ast"].DisabledChannels = "0";
                        break;
                }
            }

            // Sorts by position in FeatureComparer's fixed name list.
            return res.OrderBy(x=>x, new FeatureComparer());
        }

        /// <summary>
        /// enable modified featuresets for drivers supporting multiple-independent-channel-dimming
        /// real world example SDxDx/sdi/cii
        /// </summary>
        /// <param name="curOpMode"></param>
        /// <returns></returns>
        private bool DetectDifferentFeatureset4IndependentChannels(OperatingMode curOpMode)
        {
            // Example: "sdi_ast" and "astro_pd_ast" match; "astro_sd", which only contains "ast",
            // does not.
            if (curOpMode.Name.EndsWith("_ast"))
                return true;
            return false;
        }

        private bool FeatureFilter(Feature feature, Dictionary<string, int> opModeFeatures)
        {
            if (opModeFeatures.TryGetValue(feature.Name, out var instanceCount))
            {
                // Filtering has the side effect of writing the operating mode's instance count
                // onto the feature.
                feature.InstanceCount = instanceCount;
                return true;
            }

            return false;
        }

        /// <summary>
        ///Order by identical to xml input
        /// </summary>
        private class FeatureComparer: IComparer<Feature>
        {
            static string[] featuresInOrder = new [] {"led", "cur", "dscs", "tw", "dm", "sso", "d2d", "tf", "clm", "ops", "eol", "tp", "dg", "ast", "asttw",  
                                                      "sd", "sd8", "md", "pd", "pd8", "td", "td", "da", "d8", "dadr", "rgbw", "dw", "em", "dx", 
                                                      "ztt", "aux", "dgps", "pod", "spd", "rpt", "ctrl", "ygdim", "dpwm", "ajdim", "pwmdim", 
                                                      "digdim", "dimset", "inf", "key"};

            public int Compare(Feature? x, Feature? y)
            {
                // IndexOf returns -1 for an unlisted name, which the uint cast turns into
                // 4294967295, so "led" (0) sorts before "key" (43), which sorts before any
                // unlisted name.
                var xInd = (uint)Array.IndexOf(featuresInOrder, x.Name);
                var yInd = (uint)Array.IndexOf(featuresInOrder, y.Name);
                return xInd.CompareTo(yInd);
            }
        }

        private void CheckProjectAndDriverExistence(long projectId, long driverId)
        {
            // The project is checked first, so a missing project is reported as
            // ProjectNotFoundException even when the driver is also missing.
            var (projectExists, driverExists) = _dbService.ProjectAndDriverExists(projectId, driverId);
            if (!projectExists)
                throw new ProjectNotFoundException(projectId);
            if (!driverExists)
                throw new ProjectDriverNotFoundException(projectId, driverId);
        }

        public void AddDriverFeatures(long projectId, long driverId, IEnumerable<evvito.Models.Feature> features)
        {
            CheckProjectAndDriverExistence(projectId, driverId);
            _dbService.AddDriverFeatures(projectId, driverId, features);
        }

        public IEnumerable<InternalProperty> GetFeatureProperties(Feature feature, IEnumerable<InternalProperty> properties)
        {
            IEnumerable<string> featurePropNames = feature.GetPropertiesRefNames();
            // A property matches when its non-instance name equals one of the feature's ref names;
            // the ref names are enumerated again for each property.
            return properties.Where(p => featurePropNames.Contains(p.GetNonInstanceName()));
        }
    }
}
