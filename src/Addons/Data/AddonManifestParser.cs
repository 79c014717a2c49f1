using System;
using Cyneno.SideloaderMint.Addons.Data.Model;
using Cyneno.SideloaderMint.Common.Validation;
using Newtonsoft.Json.Linq;

namespace Cyneno.SideloaderMint.Addons.Data;

internal static class AddonManifestParser
{
    /// <summary>
    /// Never throws: malformed JSON, a missing or unknown revision and any error while reading or
    /// mapping give InvalidManifest with the message.
    /// </summary>
    public static ParsingResult ParseJson(string json, string addonFullPath)
    {
        try
        {
            var jObject = JObject.Parse(json);
            var manifestRevision = jObject.Value<string>("manifestRevision");

            // Revision 1 is the older loader's format and is read leniently. Revision 2 is strict,
            // so a misspelt property is an error.
            return manifestRevision switch
            {
                "1" => new ParsingResult.Success(jObject.ToObject<AddonManifestRevision1Dto>().ToDomain(addonFullPath)),
                "2" => new ParsingResult.Success(StrictDeserializer.Deserialize<AddonManifestRevision2Dto>(jObject).ToDomain(addonFullPath)),
                _ => new ParsingResult.InvalidManifest([$"Unknown manifest revision '{manifestRevision}'."])
            };
        }
        catch (Exception ex)
        {
            return new ParsingResult.InvalidManifest([ex.Message]);
        }
    }

    public abstract class ParsingResult
    {
        public sealed class Success : ParsingResult
        {
            public Success(AddonManifest manifest)
            {
                Manifest = manifest;
            }

            public AddonManifest Manifest { get; }
        }

        public sealed class InvalidManifest : ParsingResult
        {
            public InvalidManifest(string[] validationErrors)
            {
                ValidationErrors = validationErrors;
            }

            public string[] ValidationErrors { get; }
        }
    }
}
