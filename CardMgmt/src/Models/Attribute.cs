/*
 * Key–value pair serialized as a JSON object with "key" and "value" fields.
 */
using Common.Models;
using Newtonsoft.Json;

namespace CardMgmt.Models
{
    public class Attribute : JsonData<Attribute>
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
