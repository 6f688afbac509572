/*
 * Converts filesystem attribute metadata and general objects to and from JSON using
 * Newtonsoft.Json, writing enums as their names. Attribute metadata is one JSON object whose Type
 * property tells which platform-specific FilesystemAttributes subclass it holds.
 * ToFilesystemAttributes reads that property first and then deserializes the whole text into the
 * matching subclass. GetFilesystemType reads the same property without building an object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Helpers;

public static class JsonHelper
{
    /// <summary>
    /// Shared by ToJson and FromJson: StringEnumConverter writes FilesystemAttributeType.Linux as
    /// "Linux" instead of its number.
    /// </summary>
    private static JsonSerializerSettings EnumToStringConversionSettings { get; } = new()
    {
        Converters = new List<JsonConverter>
        {
            new StringEnumConverter()
        }
    };

    /// <summary>
    /// Null or empty input gives null rather than an exception. A missing Type property throws
    /// InvalidOperationException, and a null result from any branch throws SerializationException.
    /// The subclass conversions use default serializer settings, not
    /// EnumToStringConversionSettings.
    /// </summary>
    internal static FilesystemAttributes? ToFilesystemAttributes(this string attributesMetadata)
    {
        if (string.IsNullOrEmpty(attributesMetadata))
        {
            return null;
        }
        
        var rawAttributesMetadata = JObject.Parse(attributesMetadata);
        var value = (rawAttributesMetadata.GetValue("Type") ?? throw new InvalidOperationException("Can't get type of attributes '" + attributesMetadata + "'")).ToObject<FilesystemAttributeType>();
        return value switch
        {
            FilesystemAttributeType.Windows => rawAttributesMetadata.ToObject<WindowsFilesystemAttributes>() ??
                                           throw new SerializationException(
                                               $"Can't deserialize '{attributesMetadata}' to '{nameof(WindowsFilesystemAttributes)}'"),
            FilesystemAttributeType.Linux => JsonConvert.DeserializeObject<LinuxFilesystemAttributes>(
                                               attributesMetadata) ??
                                           throw new SerializationException(
                                               $"Can't deserialize '{attributesMetadata}' to '{nameof(LinuxFilesystemAttributes)}'"),
            FilesystemAttributeType.Mac => JsonConvert.DeserializeObject<MacFilesystemAttributes>(
                                              attributesMetadata) ??
                                          throw new SerializationException(
                                              $"Can't deserialize '{attributesMetadata}' to '{nameof(MacFilesystemAttributes)}'"),
            _ => throw new PlatformNotSupportedException("Platform 'result' is not supported")
        };
    }
    
    internal static string? FromFilesystemAttributes(FilesystemAttributes filesystemAttributes)
    {
        return ToJson(filesystemAttributes);
    }
    
    /// <summary>
    /// Needs Type stored as a JSON string, as ToJson writes it, because GetValue&lt;string&gt; is
    /// used. The text must match an enum member exactly, so "Mac" gives
    /// FilesystemAttributeType.Mac.
    /// </summary>
    internal static FilesystemAttributeType GetFilesystemType(string attributesMetadata)
    {
        var root = JsonNode.Parse(attributesMetadata);
        if (root == null)
        {
            throw new SerializationException("Can't parse '" + attributesMetadata + "' to JsonNode");
        }

        var typeProperty = root[nameof(FilesystemAttributes.Type)];
        if (typeProperty == null)
        {
            throw new SerializationException($"Can't find {nameof(FilesystemAttributes.Type)} in '{attributesMetadata}'");
        }

        return Enum.Parse<FilesystemAttributeType>(typeProperty.GetValue<string>());
    }

    internal static string? ToJson<T>(T? obj)
    {
        return JsonConvert.SerializeObject(obj, EnumToStringConversionSettings);
    }

    internal static T? FromJson<T>(string jsonValue)
    {
        return (T?) FromJson(typeof(T), jsonValue);
    }

    /// <summary>
    /// Never returns null. A JSON null literal or any parser error ends as
    /// InvalidOperationException, because the exception thrown for a null result is also caught and
    /// wrapped as the inner exception.
    /// </summary>
    internal static object? FromJson(Type returnType, string jsonValue)
    {
        try
        {
            return JsonConvert.DeserializeObject(jsonValue, returnType, EnumToStringConversionSettings) ??
                   throw new InvalidOperationException(
                       $"Can't deserialize value '{jsonValue}' to object '{returnType}'");
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"Can't deserialize value '{jsonValue}' to object '{returnType}'", exception);
        }
    }
}
