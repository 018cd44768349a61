using Newtonsoft.Json;

namespace Common.Models
{
    /// <summary>
    /// Base of the JSON models: serializes the model with its JsonProperty names.
    /// </summary>
    public abstract class JsonData<T>
    {
        public string ToJson(NullValueHandling nullValueHandling = NullValueHandling.Include)
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = nullValueHandling });
        }
    }
}
