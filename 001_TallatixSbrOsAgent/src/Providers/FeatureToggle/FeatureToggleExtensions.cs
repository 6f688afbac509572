/*
 * Turns server-sent feature toggle DTOs into a map from enum member name to enabled flag.
 * Single-toggle checks through the feature manager use the same enum-name key.
 */
using Microsoft.FeatureManagement;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Providers.FeatureToggle;

internal static class FeatureToggleExtensions
{
    public static KeyValuePair<string, bool> ToFeatureToggle(this NextTaskFeatureToggleDTO featureToggleDto)
    {
        // Both fields are nullable and must hold a value. A missing one throws
        // ArgumentNullException.
        ArgumentNullException.ThrowIfNull(featureToggleDto.FeatureToggleId);
        ArgumentNullException.ThrowIfNull(featureToggleDto.Enabled);

        // GetName returns null for a number with no named enum member, and that case becomes an
        // exception.
        string featureToggleName = Enum.GetName(featureToggleDto.FeatureToggleId.Value) ?? throw new InvalidOperationException($"Can't get name of '{featureToggleDto.FeatureToggleId.Value}'");

        return new KeyValuePair<string, bool>(featureToggleName, featureToggleDto.Enabled.Value);
    }

    public static Dictionary<string, bool> ToFeatureToggles(this List<NextTaskFeatureToggleDTO> featureToggles, ILogger logger)
    {
        // Entries without an id are warned about once and then skipped. An entry missing Enabled
        // still throws in ToFeatureToggle, and a repeated name makes ToDictionary throw.
        if (featureToggles.Any(w => w.FeatureToggleId == null))
        {
            logger.Warning("There are some feature toggles that are not mapped");
        }

        return featureToggles
            .Where(w => w.FeatureToggleId != null)
            .Select(ToFeatureToggle)
            .ToDictionary();
    }

    public static async Task<bool> IsEnabledAsync(this IFeatureManager featureManager, FeatureToggleId featureToggleId)
    {
        string featureToggleName = Enum.GetName(featureToggleId) ?? throw new InvalidOperationException($"Can't get name of '{featureToggleId}'");
        return await featureManager.IsEnabledAsync(featureToggleName);
    }
}
