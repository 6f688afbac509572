/*
 * Runs backup tasks through the shared service and checks the results three ways: the task's
 * reported state and progress, the objects the server holds under /stub, and the local catalog
 * read back through DatabaseService. Each test builds a tree with MakeTree, queues a policy made
 * by Policy and waits for the task's state, mostly through BackupAsync. HeldAsync and
 * CatalogFilesAsync then report paths relative to the test's folder. The fixture is shared by
 * every test in the class, so a test that switches a server feature toggle on turns it off again
 * in a finally block.
 */
using System.Text.Json.Nodes;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Services;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// Backup tasks on Linux as the service runs them, against the stand-in. Each test backs up a
/// folder of its own: nested folders, a file larger than one 16 MiB chunk, an empty file, a
/// symlink, a file with a user xattr and an unusual mode, and a *.log file that the policy excludes.
/// </summary>
public class BackupTests(ServiceFixture service) : IClassFixture<ServiceFixture>, IDisposable
{
    /// <summary>
    /// A random 8-character folder keeps the tests apart. data sits one level below it, so Dispose
    /// can delete the whole bk-… folder, which also holds the siblings "data2" and "other" that
    /// some tests create.
    /// </summary>
    private readonly string _root = Path.Combine(TestEnvironment.RunPath, "bk-" + Guid.NewGuid().ToString("N")[..8], "data");

    public void Dispose()
    {
        // Deletes only when the test got as far as creating something.
        if (Directory.Exists(Path.GetDirectoryName(_root)))
            Directory.Delete(Path.GetDirectoryName(_root)!, recursive: true);
    }

    private static readonly string[] Files = ["a.txt", "big.bin", "empty.txt", "link", "sub/deep/d.txt"];

    /// <summary>
    /// Builds the tree every backup test starts from. a.txt gets octal mode 640 and the user.color
    /// xattr, d.txt gets mode 751, and link is a relative symlink to empty.txt.
    /// </summary>
    internal static void MakeTree(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, "sub", "deep"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "hello");
        File.SetUnixFileMode(Path.Combine(root, "a.txt"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead);
        LinuxPlatformInvoke.SetXAttr(Path.Combine(root, "a.txt"), "user.color", "blue");
        // 17,000,000 bytes is more than one 16 MiB chunk of 16,777,216 bytes, so the file is sent
        // in at least two pieces.
        File.WriteAllBytes(Path.Combine(root, "big.bin"), Enumerable.Range(0, 17_000_000).Select(i => (byte)(i * 7 % 251)).ToArray());
        File.WriteAllText(Path.Combine(root, "empty.txt"), "");
        File.CreateSymbolicLink(Path.Combine(root, "link"), "empty.txt");
        File.WriteAllText(Path.Combine(root, "skip.log"), "excluded");
        File.WriteAllText(Path.Combine(root, "sub", "deep", "d.txt"), "deep");
        // Convert.ToInt32 with base 8 reads "751" as octal, which is the form the server's
        // metadata reports back.
        File.SetUnixFileMode(Path.Combine(root, "sub", "deep", "d.txt"), (UnixFileMode)Convert.ToInt32("751", 8));
    }

    /// <summary>
    /// The $$$ raw string treats {{{…}}} as interpolation, so the JSON's single and double braces
    /// stay literal. extra is pasted right after "type":"Backup", so callers must pass it with a
    /// trailing comma. The include takes everything under root, and the exclude drops files that
    /// match exclude.
    /// </summary>
    internal static string Policy(string root, string exclude = "**/*.log", long ruleModifiedAt = 1700000000000, string extra = "") => $$$"""
        {"type":"Backup",{{{extra}}}"backupPolicy":{"checksumComparison":true,"rules":[{"ruleModifiedAt":{{{ruleModifiedAt}}},
          "includes":[{"type":"Directory","directory":"{{{root}}}","includeMountedFileSystems":true,
            "filters":[{"type":"Regex","conditions":[{"comparator":"Contains","value":"**/*"}]}]}],
          "excludes":[{"type":"File","directory":"{{{root}}}","filters":[{"type":"Regex","conditions":[{"comparator":"Contains","value":"{{{exclude}}}"}]}]}]}]}}
        """;

    /// <summary>
    /// Queues the policy for this test's folder and returns whatever WaitForStateAsync yields for
    /// that task.
    /// </summary>
    private async Task<JsonNode> BackupAsync(string exclude = "**/*.log", long ruleModifiedAt = 1700000000000, string extra = "") =>
        await service.WaitForStateAsync(await service.QueueAsync(Policy(_root, exclude, ruleModifiedAt, extra)));

    /// <summary>
    /// What the stand-in holds below the backed-up folder, by path relative to it.
    /// </summary>
    private async Task<Dictionary<string, JsonNode>> HeldAsync() =>
        (await service.Server.GetAsync($"/stub/agents/{service.AgentGuid}/objects")).AsArray()
        .Where(o => ((string)o!["path"]!).StartsWith(_root + "/"))
        .ToDictionary(o => ((string)o!["path"]!)[(_root.Length + 1)..], o => o!);

    /// <summary>
    /// Opens its own DatabaseService on the agent's data folder and lists catalog files as sorted
    /// paths relative to the test folder. The trailing "/" in the prefix check keeps other tests'
    /// files out, including those of a sibling such as data2.
    /// </summary>
    private async Task<List<string>> CatalogFilesAsync()
    {
        await using var database = DatabaseService.Create(new AppLogger());
        await database.InitializeDatabaseAsync(CancellationToken.None);
        return await database.GetAllFilesAsync(CancellationToken.None)
            .Select(f => Path.Combine(f.Path, f.Filename)).Where(p => p.StartsWith(_root + "/"))
            .Select(p => p[(_root.Length + 1)..]).Order().ToListAsync();
    }

    /// <summary>
    /// Returns the type of the first state entry, such as "PartialSuccess".
    /// </summary>
    private static string State(JsonNode task) => (string)task["states"]![0]!["type"]!;

    [Fact]
    public async Task FullBackup_ServerHoldsEveryIncludedObjectWithContentAndAttributes_AndCatalogEachFile()
    {
        MakeTree(_root);

        var task = await BackupAsync();

        Assert.Equal("PartialSuccess", State(task));
        // An empty errorCodes list means no object failed in this run.
        Assert.Empty(task["states"]![0]!["errorCodes"]!.AsArray());
        // Five files are counted: a.txt, big.bin, empty.txt, link and d.txt. skip.log is excluded
        // and folders don't count.
        Assert.Equal(5, (long)task["backupProgress"]!["totalFiles"]!);
        var held = await HeldAsync();
        // The server also holds the folders sub and sub/deep. The root itself is left out by
        // HeldAsync's prefix check.
        Assert.Equal(["a.txt", "big.bin", "empty.txt", "link", "sub", "sub/deep", "sub/deep/d.txt"], held.Keys.Order());
        // Fetches the content of the chunked file so it can be compared byte for byte with the
        // local copy.
        var big = await service.Server.Http.GetByteArrayAsync($"/stub/objects/{held["big.bin"]["guid"]}/content");
        Assert.Equal(File.ReadAllBytes(Path.Combine(_root, "big.bin")), big);
        var attributes = JsonNode.Parse((string)held["a.txt"]["metadata"]!)!;
        // AccessPermission holds the octal mode's digits as a decimal number: mode 0640 set in
        // MakeTree comes back as 640.
        Assert.Equal((640, "blue"), ((int)attributes["AccessPermission"]!, (string?)attributes["ExtendedAttributes"]!["user.color"]));
        Assert.Equal(751, (int)JsonNode.Parse((string)held["sub/deep/d.txt"]["metadata"]!)!["AccessPermission"]!);
        // The symlink's metadata keeps its target as written, relative to the link.
        Assert.Equal("empty.txt", (string?)JsonNode.Parse((string)held["link"]["metadata"]!)!["Symlink"]);
        Assert.Equal(Files, await CatalogFilesAsync());
    }

    [Fact]
    public async Task Incremental_SendsOnlyTheChangedFile_DeletesTheRemovedOne_AndForceFullSendsAllAgain()
    {
        MakeTree(_root);
        // The first backup is full; the next run with the same policy sends only the differences.
        await BackupAsync();
        File.AppendAllText(Path.Combine(_root, "sub", "deep", "d.txt"), " changed");
        File.Delete(Path.Combine(_root, "big.bin"));

        var incremental = await BackupAsync();
        // This is read between the incremental run and the forced full run, so the asserts on held
        // see the incremental's result.
        var held = await HeldAsync();
        // forceFullBackup in taskOptions makes the service send every included file again, even
        // though nothing has changed since.
        var full = await BackupAsync(extra: "\"taskOptions\":{\"forceFullBackup\":true},");

        // The changed file and the deleted one.
        Assert.Equal(2, (long)incremental["backupProgress"]!["totalFiles"]!);
        Assert.Equal("deep changed", await service.Server.Http.GetStringAsync($"/stub/objects/{held["sub/deep/d.txt"]["guid"]}/content"));
        Assert.DoesNotContain("big.bin", held.Keys);
        // Four files this time: the five from MakeTree minus the deleted big.bin.
        Assert.Equal(4, (long)full["backupProgress"]!["totalFiles"]!);
        Assert.Equal(["a.txt", "empty.txt", "link", "sub/deep/d.txt"], await CatalogFilesAsync());
    }

    [Fact]
    public async Task RuleChange_RemovesObjectsNoLongerIncludedFromCatalog()
    {
        MakeTree(_root);
        await BackupAsync();

        // The toggle is switched off again in finally, so later tests on the shared service don't
        // see it.
        await service.Server.Http.PutAsync("/stub/feature-toggles/ChangesRuleProcessing?enabled=true", null);
        JsonNode task;
        try
        {
            // The new exclude drops *.bin instead of *.log, and ruleModifiedAt is larger than the
            // first run's.
            task = await BackupAsync(exclude: "**/*.bin", ruleModifiedAt: 1800000000000);
        }
        finally
        {
            await service.Server.Http.PutAsync("/stub/feature-toggles/ChangesRuleProcessing?enabled=false", null);
        }

        Assert.Equal("PartialSuccess", State(task));
        // big.bin leaves the catalog now that it is excluded, and skip.log joins it now that *.log
        // is no longer excluded.
        Assert.Equal(["a.txt", "empty.txt", "link", "skip.log", "sub/deep/d.txt"], await CatalogFilesAsync());
    }

    /// <summary>
    /// Two sibling folders gone from the server under a parent it still holds.
    /// </summary>
    [Fact]
    public async Task MissingParent_FoldersTheServerNoLongerHolds_AreCreatedAgain()
    {
        MakeTree(_root);
        // Adds a second subfolder beside deep, so two siblings lose their server objects under sub
        // while the server keeps sub itself.
        Directory.CreateDirectory(Path.Combine(_root, "sub", "other"));
        File.WriteAllText(Path.Combine(_root, "sub", "other", "o.txt"), "other");
        await BackupAsync();
        // Removes the server objects of both folders, reading the list afresh for each one. The
        // files in them are changed next, so the backup has something to send below the missing
        // folders.
        foreach (var folder in new[] { "sub/deep", "sub/other" })
            await service.Server.Http.DeleteAsync($"/stub/objects/{(await HeldAsync())[folder]["guid"]}");
        File.AppendAllText(Path.Combine(_root, "sub", "deep", "d.txt"), " again");
        File.AppendAllText(Path.Combine(_root, "sub", "other", "o.txt"), " again");

        var task = await BackupAsync();

        Assert.Equal("PartialSuccess", State(task));
        var held = await HeldAsync();
        // Both changed files arrive, so the folders above them were created on the server again.
        Assert.Equal("deep again", await service.Server.Http.GetStringAsync($"/stub/objects/{held["sub/deep/d.txt"]["guid"]}/content"));
        Assert.Equal("other again", await service.Server.Http.GetStringAsync($"/stub/objects/{held["sub/other/o.txt"]["guid"]}/content"));
    }

    /// <summary>
    /// Two includes, one path a prefix of the other ("data" and "data2"), and a folder gone from
    /// the server below the longer one.
    /// </summary>
    [Fact]
    public async Task MissingParent_BelowOneOfTwoIncludesWithACommonPrefix_IsCreatedAgain()
    {
        // "data2" begins with "data", so every path under data2 also begins with the data
        // include's path.
        var second = _root + "2";
        MakeTree(_root);
        MakeTree(second);
        // Inserts a second Directory include for data2 ahead of the one Policy writes for data,
        // using the same all-files filter.
        var policy = Policy(_root).Replace("\"includes\":[", $"\"includes\":[{{\"type\":\"Directory\",\"directory\":\"{second}\",\"includeMountedFileSystems\":true,\"filters\":[{{\"type\":\"Regex\",\"conditions\":[{{\"comparator\":\"Contains\",\"value\":\"**/*\"}}]}}]}},");
        await service.WaitForStateAsync(await service.QueueAsync(policy));
        var objects = (await service.Server.GetAsync($"/stub/agents/{service.AgentGuid}/objects")).AsArray();
        // Removes the server object for data2/sub, the parent of sub/deep.
        await service.Server.Http.DeleteAsync($"/stub/objects/{objects.Single(o => (string?)o!["path"] == second + "/sub")!["guid"]}");
        File.AppendAllText(Path.Combine(second, "sub", "deep", "d.txt"), " again");

        var task = await service.WaitForStateAsync(await service.QueueAsync(policy));

        Assert.Equal("PartialSuccess", State(task));
        objects = (await service.Server.GetAsync($"/stub/agents/{service.AgentGuid}/objects")).AsArray();
        // Filters on complete so that only the finished object at that path counts. Single fails
        // if there is none or more than one.
        var d = objects.Single(o => (string?)o!["path"] == second + "/sub/deep/d.txt" && (bool)o["complete"]!)!;
        Assert.Equal("deep again", await service.Server.Http.GetStringAsync($"/stub/objects/{d["guid"]}/content"));
    }

    /// <summary>
    /// A folder at the top of the filesystem whose name only begins like a root the scan skips.
    /// </summary>
    [Fact]
    public async Task TopLevelFolderNamedLikeASkippedRoot_IsBackedUp()
    {
        // The folder sits directly under / and its name begins with "/sys", but it is not /sys
        // itself.
        var root = "/sys-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            MakeTree(root);

            await service.WaitForStateAsync(await service.QueueAsync(Policy(root)));

            var held = (await service.Server.GetAsync($"/stub/agents/{service.AgentGuid}/objects")).AsArray().Select(o => (string?)o!["path"]);
            // Finding the file two levels down shows the scan went into the folder.
            Assert.Contains(root + "/sub/deep/d.txt", held);
        }
        finally
        {
            // The folder lies outside RunPath, where Dispose would not reach it.
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task MetadataRecovery_RebuildsCatalogFromServersMetadata()
    {
        MakeTree(_root);
        // other lies beside data under the same bk-… folder, so Dispose removes it too.
        var other = Path.Combine(Path.GetDirectoryName(_root)!, "other");
        MakeTree(other);
        await service.Server.Http.PutAsync("/stub/feature-toggles/MetadataRecovery?enabled=true", null);
        JsonNode task;
        try
        {
            await BackupAsync();
            // A second task backs up other, a tree that the last task's policy doesn't include.
            await service.WaitForStateAsync(await service.QueueAsync(Policy(other)));
            await using (var database = DatabaseService.Create(new AppLogger()))
            {
                await database.InitializeDatabaseAsync(CancellationToken.None);
                // Empties the catalog. The commit is needed because uncommitted work is gone once
                // the service is disposed, as DatabaseTests shows.
                await database.CleanDatabaseAsync(CancellationToken.None);
                await database.CommitTransactionAsync(CancellationToken.None);
            }

            // agentDbTimestamp is put into the task JSON through extra, and the task's state is
            // expected to report one back.
            task = await BackupAsync(extra: "\"agentDbTimestamp\":1,");
        }
        finally
        {
            await service.Server.Http.PutAsync("/stub/feature-toggles/MetadataRecovery?enabled=false", null);
        }

        Assert.Equal("PartialSuccess", State(task));
        Assert.NotNull(task["states"]![0]!["agentDbTimestamp"]);
        await using var recovered = DatabaseService.Create(new AppLogger());
        await recovered.InitializeDatabaseAsync(CancellationToken.None);
        // A file from other, which the last policy left out, is back in the catalog, so it was
        // rebuilt from the metadata the server holds.
        Assert.NotNull(await recovered.GetFileInformationAsync(Path.Combine(other, "sub", "deep", "d.txt"), CancellationToken.None));
    }

    [Fact]
    public async Task ChangedFilesList_SendsOnlyTheListedChanges()
    {
        MakeTree(_root);
        await BackupAsync();
        File.AppendAllText(Path.Combine(_root, "a.txt"), " listed");
        File.AppendAllText(Path.Combine(_root, "sub", "deep", "d.txt"), " not listed");
        // The list names only a.txt, by path relative to the backed-up folder, as a modification.
        // d.txt changed too but is not listed.
        File.WriteAllText(Path.Combine(service.DataPath, "changedfiles.json"), """[{"path":"a.txt","operationType":"MODIFY"}]""");
        try
        {
            await service.Server.Http.PutAsync("/stub/feature-toggles/UseChangedFilesList?enabled=true", null);
            var task = await BackupAsync();

            // Exactly one file is sent: the listed one.
            Assert.Equal(1, (long)task["backupProgress"]!["totalFiles"]!);
            var held = await HeldAsync();
            Assert.Equal("hello listed", await service.Server.Http.GetStringAsync($"/stub/objects/{held["a.txt"]["guid"]}/content"));
            // d.txt keeps its first content on the server, so the unlisted change was not sent.
            Assert.Equal("deep", await service.Server.Http.GetStringAsync($"/stub/objects/{held["sub/deep/d.txt"]["guid"]}/content"));
        }
        finally
        {
            await service.Server.Http.PutAsync("/stub/feature-toggles/UseChangedFilesList?enabled=false", null);
            // Deletes the list so it cannot steer later backups that use the shared data folder.
            File.Delete(Path.Combine(service.DataPath, "changedfiles.json"));
        }
    }

    [Fact]
    public async Task FileRemovedBetweenScanAndSend_IsCountedFailed_WithItsErrorCode()
    {
        MakeTree(_root);
        var taskGuid = await service.QueueAsync(Policy(_root));
        // The check gives null while the server lists the task as queued and "taken" once it no
        // longer does, meaning the agent has picked the task up.
        await ServiceFixture.Eventually(async () => (bool)(await service.Server.GetAsync($"/stub/tasks/{taskGuid}"))["queued"]! ? null : "taken");
        // The test relies on the scan having listed a.txt within these two seconds, and on its
        // content not having been sent yet when the file is deleted.
        await Task.Delay(TimeSpan.FromSeconds(2));
        File.Delete(Path.Combine(_root, "a.txt"));

        var task = await service.WaitForStateAsync(taskGuid);

        Assert.Equal("PartialSuccess", State(task));
        // One failed file, reported as a single errorCodes entry with code 1 and count 1.
        Assert.Equal(1, (long)task["backupProgress"]!["failedFilesDelta"]!);
        Assert.Equal((1, 1), ((int)task["states"]![0]!["errorCodes"]![0]!["code"]!, (int)task["states"]![0]!["errorCodes"]![0]!["count"]!));
        // a.txt may be missing on the server or held incomplete, but it must not be complete.
        Assert.False((await HeldAsync()).TryGetValue("a.txt", out var held) && (bool)held["complete"]!);
    }
}
