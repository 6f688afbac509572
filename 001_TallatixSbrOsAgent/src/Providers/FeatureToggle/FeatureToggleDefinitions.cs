/*
 * Holds a mutable map from feature-toggle names to their on or off states.
 */
namespace Tallatix.Sbr.OsAgent.Providers.FeatureToggle;

internal class FeatureToggleDefinitions : IFeatureToggleDefinitions
{
    public Dictionary<string, bool> FeatureToggles { get; set; } = new();
}
