/*
 * Turns matched feature/property pairs into the flat list of UpdatableProperty values used for the
 * XML update. On first construction it scans the assembly by reflection for IPropertyMapping types
 * in the PropertyMappings namespace. It keeps one instance of each in a static dictionary keyed by
 * its MappingType string. Aggregate groups properties under the features that reference them and
 * emits the direct element mappings. It then runs the feature's mapping once per instance while
 * changing the shared MappingContext, and finally appends values taken from the context's
 * switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;
using evvito.Services.PropertyService.Contracts;

namespace evvito.Services.ProductionFileService
{
    /// <summary>
    /// This class is responsible for grouping internal properties (models) into collections, that can be used by AltXmlService for XML update.
    /// </summary>
    public class PropertiesAggregator : IPropertiesAggregator
    {
        /// <summary>
        /// Shared by all instances and built once, by the first constructor call that finds it
        /// null; keys are IPropertyMapping.MappingType values such as "21" or "36".
        /// </summary>
        private static Dictionary<string, IPropertyMapping> _mappings;

        /// <summary>
        /// Only the first construction pays for the reflection scan; later instances reuse the
        /// static dictionary.
        /// </summary>
        public PropertiesAggregator()
        {
            if (_mappings == null)
            {
                InitializeMappings();
            }
        }

        private void InitializeMappings()
        {
            var mappingsNamespace = GetMappingsNamespace();
            var mappingTypes = FindAllMappings(mappingsNamespace);
            _mappings = InstantiateMappingsDict(mappingTypes);
        }

        /// <summary>
        /// Each type needs a parameterless constructor for Activator.CreateInstance; two mappings
        /// reporting the same MappingType make Dictionary.Add throw, so type codes must be unique.
        /// </summary>
        private static Dictionary<string, IPropertyMapping> InstantiateMappingsDict(IEnumerable<Type> mappingTypes)
        {
            var dict = new Dictionary<string, IPropertyMapping>();
            foreach (var type in mappingTypes)
            {
                var mapping = (IPropertyMapping)Activator.CreateInstance(type)!;
                dict.Add(mapping.MappingType, mapping);
            }

            return dict;
        }

        private static string GetMappingsNamespace()
        {
            var @namespace = typeof(PropertiesAggregator).Namespace;
            return @namespace + ".PropertyMappings";
        }

        /// <summary>
        /// The namespace must match exactly, so types in sub-namespaces such as
        /// PropertyMappings.Utils are skipped, as are helpers like AstroDimHelper that do not
        /// implement IPropertyMapping.
        /// </summary>
        private static IEnumerable<Type> FindAllMappings(string @namespace)
        {
            var types = Assembly.GetExecutingAssembly().GetTypes();

            return types.Where(type =>
                type.Namespace == @namespace && typeof(IPropertyMapping).IsAssignableFrom(type));
        }

        /// <summary>
        /// One context object is reused across every feature and instance, so each mapping must
        /// read it while the loop has it set up; AddRange enumerates the lazy mapping iterators at
        /// once, which keeps that order intact.
        /// </summary>
        public IEnumerable<UpdatableProperty> Aggregate(
            IEnumerable<Feature> features,
            IEnumerable<InternalProperty> properties,
            MappingContext context)
        {
            var updatableProperties = new List<UpdatableProperty>();

            // Cross-joins features and properties: a property joins every feature whose reference
            // names contain its base name, so "ldm_2" matches a feature listing "ldm". Features
            // with no matching property form no group and produce no output at all.
            var grouping =
                from f in features
                from p in properties
                where f.GetPropertiesRefNames().Contains(GetNonInstanceName(p.Info.Name))
                group new { Feature = f, Property = p } by f
                into g
                select new { Feature = g.Key, properties = g.Select(x => x.Property) };

            foreach (var fpg in grouping)
            {
                context.Properties = properties;
                var featureProps = new List<UpdatableProperty>();
                // Direct element mappings are added once per feature, outside the instance loop,
                // because each instanced property already carries its own suffix.
                featureProps.AddRange(MappingType0(fpg.properties));

                for (var i = 0; i < fpg.Feature.InstanceCount; i++)
                {
                    // The indicator is the loop index as text only when the group's first property
                    // has an underscore in its name; otherwise null is set, e.g. a feature whose
                    // first property is "ast.mo" gets null for instance 0.
                    context.SetInstance(GetInstanceIndicator(i, fpg.Feature, fpg.properties));
                    context.FeatureProperties = fpg.properties;
                    if (fpg.Feature.Name == "clm" &&
                        fpg.Feature.MappingType == "0")
                    {
                        // CLM mapping of 'end of table' property isn't found as part of any other feature, including 'clm' - so add its mapping separately.
                        featureProps.AddRange(ClmEndOfTableMapping.MappingFunc(context));
                    }

                    // Feature types without a registered mapping are skipped without error; with
                    // InstanceCount 0 only the direct mappings from MappingType0 remain.
                    if (_mappings.TryGetValue(fpg.Feature.MappingType, out var mapping))
                    {
                        featureProps.AddRange(mapping.MappingFunc(context));
                    }
                }

                // Stamped after all instances are mapped, so the feature's Programming flag
                // replaces whatever the mappings set.
                featureProps.ForEach(up => up.Programming = fpg.Feature.Programming);

                updatableProperties.AddRange(featureProps);
            }

            // SingleOrDefault throws if more than one feature is named "om"; with none, switch
            // values get Programming false.
            var omProgramming = features.SingleOrDefault(f => f.Name == "om")?.Programming ?? false;
            var switches = GetUpdatablePropsFromSwitches(context.Switches, omProgramming);
            updatableProperties.AddRange(switches);

            return updatableProperties;
        }

        /// <summary>
        /// A switch value containing '|' is split into one property per non-empty piece, indexed by
        /// position: "a||b" yields instances "0" and "1" with values "a" and "b". Any other value
        /// yields one property with no instance.
        /// </summary>
        private List<UpdatableProperty> GetUpdatablePropsFromSwitches(IEnumerable<Switch> switches,
            bool omProgramming)
        {
            var updatables = new List<UpdatableProperty>(10);
            foreach (var sw in switches)
            {
                if (sw.Value.Contains('|'))
                {
                    var pipes = sw.Value.Split('|', StringSplitOptions.RemoveEmptyEntries);
                    for (var i = 0; i < pipes.Length; i++)
                    {
                        var up = new UpdatableProperty { Value = pipes[i], XmlName = sw.MappedElement, Programming = omProgramming, Instance = i.ToString() };
                        updatables.Add(up);
                    }
                }
                else
                {
                    var up = new UpdatableProperty { Value = sw.Value, XmlName = sw.MappedElement, Programming = omProgramming };
                    updatables.Add(up);
                }
            }

            return updatables;
        }

        /// <summary>
        /// Only the first property is inspected; the feature argument and the rest of the list do
        /// not affect the result.
        /// </summary>
        private string GetInstanceIndicator(int i, Feature feature, IEnumerable<InternalProperty> properties)
        {
            var first = properties.FirstOrDefault();
            return first != null && first.Info.Name.Contains('_') ? i.ToString() : null;
        }

        /// <summary>
        /// Strips the instance suffix from the first underscore on: "tron_3" becomes "tron". An
        /// underscore at position 0 leaves the name unchanged.
        /// </summary>
        private string GetNonInstanceName(string name)
        {
            var index = name.IndexOf('_');
            if (index > 0)
            {
                return name.Substring(0, index);
            }

            return name;
        }

        // group mapping - for properties that map to model (L)ID xml elements e.g. LDM-<#n> or TRON-<#n> 
        public static IEnumerable<UpdatableProperty> MappingType0(IEnumerable<InternalProperty> properties)
        {
            // Properties whose mapped element contains '|' are left to the typed mappings, such as
            // the '|T' colour handling in MappingType34.
            return properties
                .Where(x => !string.IsNullOrEmpty(x.MappedElement) && !x.MappedElement.Contains('|'))
                .Select(x => CreateUpdatableProperty(x));
        }

        /// <summary>
        /// Uses the same first-underscore rule as GetNonInstanceName and takes the text after it as
        /// the instance: "tron_3" gives Instance "3", and "a_b_c" gives "b_c".
        /// </summary>
        private static UpdatableProperty CreateUpdatableProperty(InternalProperty p)
        {
            var index = p.Info.Name.IndexOf('_');
            if (index > 0)
            {
                var instance = p.Info.Name.Substring(index + 1);
                return new UpdatableProperty
                {
                    Value = p.ProgrammingValue,
                    XmlName = p.MappedElement,
                    Instance = instance
                };
            }

            return new UpdatableProperty { Value = p.ProgrammingValue, XmlName = p.MappedElement };
        }
    }
}
