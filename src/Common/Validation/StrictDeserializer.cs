/*
 * Converts a parsed JSON object to T with a serializer that throws on any property T has no member
 * for.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyneno.SideloaderMint.Common.Validation;

internal static class StrictDeserializer
{
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        MissingMemberHandling = MissingMemberHandling.Error,
    });

    public static T Deserialize<T>(JObject jObject)
    {
        // The $schema property is removed first so it is not rejected as unknown; this edits the
        // caller's JObject.
        if (jObject.TryGetValue("$schema", out var _))
        {
            Plugin.Log.LogDebug($"Removing $schema from jObject");
            jObject.Remove("$schema");
        }

        var jReader = jObject.CreateReader() ?? throw new Exception("Failed to create json reader.");

        var deserializationResult = Serializer.Deserialize<T>(jReader);

        // A null result becomes an exception, so callers never receive null.
        return deserializationResult ?? throw new JsonSerializationException("Json deserialization failed.");
    }
}
