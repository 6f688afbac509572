/*
 * Runs the Linux tools lsblk, findmnt and df as child processes and turns their standard output
 * into typed results. Each public method goes through RunProcessAsync, which collects stdout and
 * stderr while waiting for exit, kills the process tree on cancellation and throws on a nonzero
 * exit code. lsblk output is read as JSON, findmnt as KEY="value" pairs matched by a regex, and df
 * as space-separated columns. Blank lines are skipped, but any other line that doesn't fit the
 * expected shape throws InvalidOperationException and fails the whole call.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

using Newtonsoft.Json;

using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Providers.SystemProcessProvider.Models;

namespace Tallatix.Sbr.OsAgent.Providers.SystemProcessProvider;

internal class SystemProcessProvider : ISystemProcessProvider
{
    public async Task<BlockDevicesOutput> GetBlockDevicesLinuxAsync(CancellationToken cancellationToken)
    {
        // -J makes lsblk print JSON, and -o limits it to the four columns BlockDevicesOutput maps.
        var lsblkOutput = await RunProcessAsync("lsblk", "-Jo name,fstype,uuid,mountpoint", cancellationToken);
        
        // Deserialization can yield null, for example on the text "null", and the raw output then
        // goes into the exception.
        return JsonConvert.DeserializeObject<BlockDevicesOutput>(lsblkOutput) ?? throw new InvalidOperationException($"Can't deserialize to type '{nameof(BlockDevicesOutput)}' from value '{lsblkOutput}'");
    }

    public async Task<FindmntOutput> GetMountInformations(CancellationToken cancellationToken)
    {
        // The [^"]* groups accept empty values, so a mount with UUID="" still matches, with group
        // 1 empty.
        var parseRegex = new Regex("UUID=\"([^\"]*)\" TARGET=\"([^\"]*)\"", 
            RegexOptions.Compiled);
            
        var findmntOutput = await RunProcessAsync("findmnt", "-o uuid,target -P", cancellationToken);
        var lines = findmntOutput.Split("\n");
        
        var mountInformations = new List<MountInformation>();
        foreach (var line in lines)
        {
            // Output ending in a newline leaves an empty last element, which is skipped here.
            if (string.IsNullOrEmpty(line)) continue;
            
            var matches = parseRegex.Match(line);
            
            if (!matches.Success) throw new InvalidOperationException($"Can't regex to type '{nameof(FindmntOutput)}' from value '{line}'");
                    
            string? uuid = matches.Groups[1].Value;
            string target = matches.Groups[2].Value;

            // An empty UUID becomes null, so UUID="" TARGET="/proc" yields (null, "/proc").
            if (string.IsNullOrEmpty(uuid)) uuid = null;
            mountInformations.Add(new MountInformation(uuid, target));
        }

        return new FindmntOutput(mountInformations);
    }

    public async Task<List<DiskFreeOutput>> GetDiskFreeLinuxAsync(CancellationToken cancellationToken)
    {
        var results = new List<DiskFreeOutput>();
        
        var dfOutput = await RunProcessAsync("df", "-k --output=target,size,used", cancellationToken);
        
        var lines = dfOutput.Split("\n");

        // skipping first line with names of each column
        
        int lineNumber = 0;
        foreach (var line in lines)
        {
            // The counter includes blank lines, so only the first element, the header, is skipped.
            lineNumber++;
            if (lineNumber == 1) continue;  
            if (string.IsNullOrEmpty(line)) continue;

            var mountValues = line.TrimSpaces().Split(' ');

            const int requiredValuesCount = 3;
            // A line with any other value count throws instead of being dropped.
            if (mountValues.Length != requiredValuesCount) throw new InvalidOperationException($"Wrong number of values. Required {requiredValuesCount}, but got {mountValues.Length} in line '{line}'");

            
            string target = mountValues[0].Trim();
            // For example, a df size of 1000 becomes 1,024,000 bytes.
            ulong size = (mountValues[1].Trim().GetULongOrThrowException()) * 1024; // value is in kbytes
            ulong used = (mountValues[2].Trim().GetULongOrThrowException()) * 1024;

            results.Add(new DiskFreeOutput(target, size, used));
        }
        
        return results;
    }
    
    public static async Task<string> RunProcessAsync(string filename, string arguments, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = false,
            FileName = filename,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Can't start process '{startInfo.FileName} {startInfo.Arguments}'");
        // Both streams are drained before waiting for exit, so the child can't stall on a full
        // pipe buffer.
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        var processTask = process.WaitForExitAsync(cancellationToken);
        try
        {
            await Task.WhenAll(outputTask, errorTask, processTask);
        }
        catch (OperationCanceledException)
        {
            // A cancelled wait does not end the child, so it is killed here.
            process.Kill(entireProcessTree: true);
            // Rethrowing keeps the cancellation visible to the caller after the kill.
            throw;
        }
        // ExitCode is read only after all three tasks finish, so the exit code and the stderr text
        // are both complete.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Process '{startInfo.FileName} {startInfo.Arguments}' failed with code: {process.ExitCode}, with output:\n{errorTask.Result}");
        
        return outputTask.Result;
    }
}
