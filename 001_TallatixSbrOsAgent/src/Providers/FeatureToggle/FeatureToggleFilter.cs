/*
 * Answers feature-management filter checks from the shared toggle map. FeatureToggleProvider
 * points each known feature at this filter by its alias, and evaluation returns the stored flag.
 */
using Microsoft.FeatureManagement;

namespace Tallatix.Sbr.OsAgent.Providers.FeatureToggle;

[FilterAlias(FilterName)]
class FeatureToggleFilter : IFeatureFilter
{
    public const string FilterName = "FeatureToggle";

    private readonly IFeatureToggleDefinitions _definitions;

    public FeatureToggleFilter(IFeatureToggleDefinitions definitions)
    {
        _definitions = definitions;
    }

    public Task<bool> EvaluateAsync(FeatureFilterEvaluationContext context)
    {
        // A name missing from the map throws rather than reporting disabled.
        if (!_definitions.FeatureToggles.TryGetValue(context.FeatureName, out bool isEnabled))
        {
            throw new InvalidOperationException(@$"Can't find feature toggle for '{context.FeatureName}'");
        }
        return Task.FromResult(isEnabled);
    }
}
