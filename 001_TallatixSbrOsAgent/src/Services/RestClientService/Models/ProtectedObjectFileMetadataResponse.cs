using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Models;

/// <summary>
/// The server's answer for one file whose metadata was sent.
/// </summary>
internal record ProtectedObjectFileMetadataResponse(string TransferGuid, string? ProtectedObjectGuid, MetadataError? Error, bool TransferNeeded);
