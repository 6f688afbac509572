/*
 * Decides whether Windows is a desktop or a server edition by reading ProductType from the WMI
 * Win32_OperatingSystem class. Workstation maps to Desktop, domain controller and server map to
 * Server, and anything else throws InvalidOperationException. Task.Yield returns control to the
 * caller before the blocking WMI query runs.
 */
using System.Management;
using System.Runtime.Versioning;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;

namespace Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;

internal class WindowsOperatingSystemProvider : IOperatingSystemProvider
{
    private const string WmiQueryOperatingSystem = "SELECT * FROM Win32_OperatingSystem";
    private const string WmiProductTypeProperty = "ProductType";

    public async Task<OperatingSystemVariant> GetSystemVariantAsync(CancellationToken cancellationToken)
    {
        await Task.Yield();

        var productType = WmiGetOperatingSystemProductType();

        return productType switch
        {
            ProductType.WorkStation => OperatingSystemVariant.Desktop,
            ProductType.DomainController or ProductType.Server => OperatingSystemVariant.Server,
            _ => throw new InvalidOperationException("Can't determine operating system type")
        };
    }

    private ProductType WmiGetOperatingSystemProductType()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();

        ProductType? operatingSystemProductType = null;

        using var wmi = new ManagementObjectSearcher(WmiQueryOperatingSystem);
        using var objects = wmi.Get();
        // If the query returns several objects, the last one's value is kept. If it returns none,
        // the value stays null and the method throws.
        foreach (var o in objects)
            using (o)
                operatingSystemProductType = (ProductType?)(uint?)o.GetPropertyValue(WmiProductTypeProperty);

        return operatingSystemProductType ??
               throw new InvalidOperationException("Can't determine operating system type");
    }

    /// <summary>
    /// The values equal the numbers WMI reports for ProductType. Unknown, or any other number,
    /// falls through to the throwing arm.
    /// </summary>
    private enum ProductType : uint
    {
        Unknown = 0,
        WorkStation = 1,
        DomainController = 2,
        Server = 3
    }
}
