/*
 * Applies one-off start-up migrations to the agent's local files and settings. The configuration
 * and database files are hidden in the way each platform expects, and a registered agent whose
 * server address ends in port 8585 is switched to 15900. HideFiles runs first, before the
 * configuration provider is resolved, so on non-Windows systems a renamed configuration file is
 * already at its expected path when it is loaded.
 */
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Services;

namespace Tallatix.Sbr.OsAgent.Migrations;

internal static class ApplicationMigration
{
    public static void ApplyApplicationMigration(IServiceProvider serviceProvider)
    {
        HideFiles();
        ChangeServerPort(serviceProvider.GetRequiredService<IConfigurationProvider>());
    }
    
    private static void ChangeServerPort(IConfigurationProvider configurationProvider)
    {
        // All three guards must pass, meaning an address is set, it ends in 8585 and the agent is
        // registered; otherwise nothing is written.
        if(string.IsNullOrEmpty(configurationProvider.ServerAddress)) return;
        if(!configurationProvider.ServerAddress.EndsWith("8585")) return;
        if(configurationProvider.IsRegistered is false) return;
        
        var newServerAddress = configurationProvider.ServerAddress.Replace("8585", "15900");
        configurationProvider.SetAgentCredentials(newServerAddress, configurationProvider.AgentGuid, configurationProvider.AgentSecret, configurationProvider.Name);
    }

    public static void HideFiles()
    {
        var configurationFile = ConfigurationProvider.GetFilename();
        var database = DatabaseService.GetFilename();
        
        // Windows hides files with the Hidden attribute, while other systems rely on a leading dot
        // in the file name.
        if(OperatingSystem.IsWindows())
        {
            if(File.Exists(configurationFile))
            {
                FileAttributes attributes = File.GetAttributes(configurationFile);
                // The Hidden flag is ORed into the existing attributes so other flags are kept,
                // and nothing is written if the flag is already set.
                if(!attributes.HasFlag(FileAttributes.Hidden))
                {
                    File.SetAttributes(configurationFile, attributes | FileAttributes.Hidden);
                }
            }

            if(File.Exists(database))
            {
                FileAttributes attributes = File.GetAttributes(database);
                if(!attributes.HasFlag(FileAttributes.Hidden))
                {
                    File.SetAttributes(database, attributes | FileAttributes.Hidden);
                }
                
                // Hide WAL files if they exist
                var walFile = database + "-wal";
                var shmFile = database + "-shm";
                
                if(File.Exists(walFile))
                {
                    FileAttributes walAttributes = File.GetAttributes(walFile);
                    if(!walAttributes.HasFlag(FileAttributes.Hidden))
                    {
                        File.SetAttributes(walFile, walAttributes | FileAttributes.Hidden);
                    }
                }
                
                if(File.Exists(shmFile))
                {
                    FileAttributes shmAttributes = File.GetAttributes(shmFile);
                    if(!shmAttributes.HasFlag(FileAttributes.Hidden))
                    {
                        File.SetAttributes(shmFile, shmAttributes | FileAttributes.Hidden);
                    }
                }
            }
        }
        else
        {
            // Builds the name without leading dots in the same directory, so ".agent.db" becomes
            // "agent.db", to find a file stored under the undotted name.
            var undottedConfigurationFilename = Path.Combine(Path.GetDirectoryName(configurationFile) ?? string.Empty, 
                Path.GetFileName(configurationFile).TrimStart('.'));
            var undottedDatabaseFilename = Path.Combine(Path.GetDirectoryName(database) ?? string.Empty, 
                Path.GetFileName(database).TrimStart('.'));
            
            
            // File.Move without overwrite throws if the dotted target already exists.
            if(File.Exists(undottedConfigurationFilename))
                File.Move(undottedConfigurationFilename, configurationFile);
            
            if(File.Exists(undottedDatabaseFilename))
                File.Move(undottedDatabaseFilename, database);
        }
    }
}
