/*
 * Decides at startup whether the agent service should run, or handles a one-shot command-line
 * command instead. ShouldRunApp parses the arguments and checks commands in a fixed order: help,
 * version, GUID display, register, re-register, rename. The first one present runs and returns
 * false. Register, re-register and rename all go through RegisterOrReRegisterAsync, which calls
 * the server and then stores the returned credentials. When one of these fails, its caller calls
 * DeleteEmptyConfiguration and rethrows.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Tallatix.Sbr.OsAgent.Infrastructure.Exceptions;
using Tallatix.Sbr.OsAgent.Infrastructure.Utils.CLIParser;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;
using Tallatix.Sbr.OsAgent.Services.RestClientService;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Middleware;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Helpers.CLI;

internal static class CliHelper
{
    /// <summary>
    /// Returns true to start the service and false when a command was handled and the process
    /// should exit. Parse and registration errors are thrown to the caller.
    /// </summary>
    internal static async Task<bool> ShouldRunApp(IServiceProvider serviceProvider, string[] args)
    {
        var result = CliParser<CliCommands>.ParseArguments(args);
        if (result.Error is not null)
        {
            // A parse error is thrown as-is, so invalid arguments never fall through to starting
            // the service.
            throw result.Error;
        }

        if (result.Value.Help is true)
        {
            Console.WriteLine(
                CliUsageGenerator<CliCommands>.GenerateUsage()
            );
            return false;
        }

        if (result.Value.Version is true)
        {
            var version = VersionHelper.GetFileVersion();
            Console.WriteLine($"{version.ProductName} {version.Version}");
            return false;
        }

        // Configuration is resolved only after help and version, which need no agent state.
        var configuration = serviceProvider.GetRequiredService<IConfigurationProvider>();

        if (result.Value.DisplayGuid is true)
        {
            // A missing GUID is reported on stderr, but the method still returns false rather than
            // throwing.
            if (string.IsNullOrEmpty(configuration.AgentGuid))
            {
                await Console.Error.WriteLineAsync("GUID is not set yet");
                return false;
            }

            Console.WriteLine(configuration.AgentGuid);
            return false;
        }

        if (result.Value.Register is not null)
        {
            var register = result.Value.Register;
            try
            {
                // A null agentGuid selects the first-time registration endpoint, so the server
                // issues a new GUID.
                await RegisterOrReRegisterAsync(
                    serviceProvider: serviceProvider,
                    agentGuid: null,
                    login: register.AdminLogin,
                    serverAddress: register.NodeAddress,
                    password: register.AdminPassword,
                    agentName: result.Value.Name
                );
                Console.WriteLine("The agent is successfully registered on the server");
                return false;
            }
            catch
            {
                // Cleanup runs before the rethrow. A bare throw keeps the original exception and
                // stack, including any ApplicationExitCodeException raised inside.
                configuration.DeleteEmptyConfiguration();
                throw;
            }
        }

        if (result.Value.ReRegister is not null)
        {
            var reRegister = result.Value.ReRegister;
            try
            {
                // Re-registration sends the GUID given on the command line, so that identity is
                // kept and only a new secret is stored.
                await RegisterOrReRegisterAsync(
                    serviceProvider: serviceProvider,
                    agentGuid: reRegister.Guid,
                    login: reRegister.AdminLogin,
                    serverAddress: reRegister.NodeAddress,
                    password: reRegister.AdminPassword,
                    agentName: result.Value.Name
                );
                Console.WriteLine("The agent is successfully re-registered on the server. Please restart service.");
                return false;
            }
            catch
            {
                configuration.DeleteEmptyConfiguration();
                throw;
            }
        }

        if (result.Value.Rename is not null)
        {
            // Rename reuses the stored GUID and server address and sends them through the
            // re-register endpoint with the new name, so it needs an existing registration.
            if (!configuration.IsRegistered)
            {
                throw new CliParserException("Command is available only on registered agent");
            }

            // For the other commands a missing --name falls back to the host name, but rename
            // requires it.
            if (result.Value.Name is null)
            {
                throw new CliParserException("Missing values for parameter '--name'");
            }

            var rename = result.Value.Rename;
            ArgumentNullException.ThrowIfNull(configuration.ServerAddress);
            try
            {
                await RegisterOrReRegisterAsync(
                    serviceProvider: serviceProvider,
                    agentGuid: configuration.AgentGuid,
                    login: rename.AdminLogin,
                    serverAddress: configuration.ServerAddress,
                    password: rename.AdminPassword,
                    agentName: result.Value.Name
                );
                Console.WriteLine("The agent is successfully renamed. Please restart service.");
                return false;
            }
            catch
            {
                configuration.DeleteEmptyConfiguration();
                throw;
            }
        }

        // With no command given, an unregistered agent prints usage and exits instead of starting.
        if (!configuration.IsRegistered)
        {
            Console.WriteLine("The agent is not registered to any server");
            Console.WriteLine(
                CliUsageGenerator<CliCommands>.GenerateUsage()
            );
            return false;
        }

        return true;
    }

    /// <summary>
    /// Makes the register or re-register call and maps known connection, credential and URL
    /// failures to ApplicationExitCodeException. Configuration is written only after the server
    /// call succeeds. The callers here leave cancellationToken at its default.
    /// </summary>
    private static async Task RegisterOrReRegisterAsync(
        IServiceProvider serviceProvider,
        string? agentGuid,
        string login,
        string serverAddress,
        string? password,
        string? agentName,
        CancellationToken cancellationToken = default
    )
    {
        // Without --name, the machine's host name is sent as the agent name.
        var name = agentName ?? Dns.GetHostName();
        
        // Only Windows, Linux and macOS map to an OSType. On any other platform this throws before
        // the server is contacted.
        var osType = OperatingSystem.IsWindows() ? OSType.Windows :
            OperatingSystem.IsLinux() ? OSType.Linux :
            OperatingSystem.IsMacOS() ? OSType.MacOS :
            throw new InvalidOperationException("Can't determine operating system");
        var operatingSystemProvider = serviceProvider.GetRequiredService<IOperatingSystemProvider>();
        var osVariant = (await operatingSystemProvider.GetOperatingSystemVariantAsync(cancellationToken)).OsVariant;
        var logger = serviceProvider.GetRequiredService<AppLogger>();
        var tokenManager = serviceProvider.GetRequiredService<ITokenManager>();
        var factory = serviceProvider.GetRequiredService<RestClient.Factory>();
        // A new client is built for this call against the server address passed in, with the task
        // identifier APP.
        var restClient = factory.Invoke(
            osProvider: operatingSystemProvider,
            logger: logger,
            tokenManager: tokenManager,
            taskGuid: "APP",
            serverAddress: serverAddress
        );
        RegisterResponse? registerResponse = null;
        ReRegisterResponse? reRegisterResponse = null;
        try
        {
            if (agentGuid is null)
            {
                registerResponse = await restClient.AuthRegisterAsync(new RegisterRequest
                {
                    Login = login,
                    Password = GetPassword(password),
                    Name = name,
                    OsType = osType,
                    OsVariant = osVariant,
                }, cancellationToken);
            }
            else
            {
                reRegisterResponse = await restClient.AuthReRegisterAsync(new ReRegisterRequest
                {
                    AgentGuid = agentGuid,
                    Login = login,
                    Password = GetPassword(password),
                    Name = name,
                    OsType = osType,
                    OsVariant = osVariant,
                }, cancellationToken);
            }
        }
#pragma warning disable CA1068
        catch (HttpRequestException exception) when (exception.InnerException is SocketException {SocketErrorCode: SocketError.TimedOut})
        {
            // Only a socket timeout directly inside an HttpRequestException becomes
            // RegisterCantConnect. Other HTTP failures, such as a refused connection, propagate
            // unchanged.
            throw ApplicationExitCodeException.RegisterCantConnect(serverAddress);
        }
        catch (ServerException exception) when (exception.ErrorResponse.ErrorCode is (int)ErrorCode.INCORRECT_CREDENTIALS)
        {
            // Matches only the server's INCORRECT_CREDENTIALS code; other ServerException errors
            // propagate as they are.
            throw ApplicationExitCodeException.RegisterIncorrectCredentials;
        }
#pragma warning restore CA1068
        catch (UriFormatException)
        {
            // A UriFormatException from the call, such as one caused by a malformed server
            // address, becomes RegisterIncorrectUrl.
            throw ApplicationExitCodeException.RegisterIncorrectUrl;
        }
        var configuration = serviceProvider.GetRequiredService<IConfigurationProvider>();
        if (agentGuid is null)
        {
            ArgumentNullException.ThrowIfNull(registerResponse, nameof(registerResponse));
            configuration.SetAgentCredentials(
                serverAddress: serverAddress,
                agentGuid: registerResponse.AgentGuid,
                agentSecret: registerResponse.AgentSecret,
                name: name
            );
        }
        else
        {
            ArgumentNullException.ThrowIfNull(reRegisterResponse, nameof(reRegisterResponse));
            // Re-registration keeps the caller's GUID and takes only the new secret from the
            // response. Registration, by contrast, stores the GUID the server issued.
            configuration.SetAgentCredentials(
                serverAddress: serverAddress,
                agentGuid: agentGuid,
                agentSecret: reRegisterResponse.AgentSecret,
                name: name
            );
        }
    }

    /// <summary>
    /// A password given on the command line is used directly; the prompt appears only when none was
    /// given.
    /// </summary>
    private static string GetPassword(string? password)
    {
        if (password is not null)
        {
            return password;
        }

        Console.Write("Type password: ");
        return ReadPassword();
    }

    /// <summary>
    /// Reads keys without echo and prints an asterisk for each character kept. Backspace on a
    /// non-empty buffer drops the last character and erases one asterisk with "\b \b". On an empty
    /// buffer Backspace is ignored, because its KeyChar is a control character. Enter ends input
    /// and is not stored.
    /// </summary>
    private static string ReadPassword()
    {
        var password = string.Empty;
        ConsoleKey key;
        do
        {
            var keyInfo = Console.ReadKey(intercept: true);
            key = keyInfo.Key;

            if (key == ConsoleKey.Backspace && password.Length > 0)
            {
                Console.Write("\b \b");
                password = password[0..^1];
            }
            else if (!char.IsControl(keyInfo.KeyChar))
            {
                Console.Write("*");
                password += keyInfo.KeyChar;
            }
        } while (key != ConsoleKey.Enter);

        // Moves to a new line, because the final Enter was intercepted and not echoed.
        Console.WriteLine();
        return password;
    }
}
