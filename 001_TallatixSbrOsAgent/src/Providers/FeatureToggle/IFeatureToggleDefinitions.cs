namespace Tallatix.Sbr.OsAgent.Providers.FeatureToggle;

/// <summary>
/// Definitions of feature toggles.
/// </summary>
internal interface IFeatureToggleDefinitions
{
    /// <summary>
    /// Gets a dictionary that contains feature toggle definitions.
    /// Key part 1- the feature toggle,
    /// Key part 2- permanent state of the toggle,
    /// Value - true when the toggle is 'on'.
    /// </summary>
    Dictionary<string, bool> FeatureToggles { get; set; }
}
