/*
 * JSON shape carrying access and refresh strings; either stays empty when its key is absent from
 * the JSON.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.LogusDiscount.WebApi.DTOs
{
    public class Authorize
    {
        [JsonProperty("access")]
        public string Access { get; set; } = string.Empty;
        [JsonProperty("refresh")]
        public string Refresh { get; set; } = string.Empty;
    }
}
