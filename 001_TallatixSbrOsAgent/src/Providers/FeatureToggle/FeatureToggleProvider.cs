/*
 * Supplies feature definitions from the shared toggle map. Each known name gets one filter entry
 * naming FeatureToggleFilter, and the flag itself is read when that filter is evaluated.
 */
using System.Linq;
using Microsoft.FeatureManagement;

namespace Tallatix.Sbr.OsAgent.Providers.FeatureToggle;

class FeatureToggleProvider : IFeatureDefinitionProvider
{
    private readonly IFeatureToggleDefinitions _definitions;

    public FeatureToggleProvider(IFeatureToggleDefinitions definitions)
    {
        _definitions = definitions;
    }

    public Task<FeatureDefinition> GetFeatureDefinitionAsync(string featureName)
    {
        if (!_definitions.FeatureToggles.ContainsKey(featureName))
        {
            // An unknown name gets an empty definition with no filters instead of an exception.
            return Task.FromResult(new FeatureDefinition());
        }

        var featureDefinition = new FeatureDefinition()
        {
            Name = featureName,
            EnabledFor = new[] { new FeatureFilterConfiguration() { Name = FeatureToggleFilter.FilterName } }
        };
        return Task.FromResult(featureDefinition);
    }

    public IAsyncEnumerable<FeatureDefinition> GetAllFeatureDefinitionsAsync()
    {
        // Each key's definition is built by the single-name method as the sequence is enumerated.
        return _definitions.FeatureToggles.Keys
            .ToAsyncEnumerable()
            .SelectAwait(async s => await GetFeatureDefinitionAsync(s));
    }
}
