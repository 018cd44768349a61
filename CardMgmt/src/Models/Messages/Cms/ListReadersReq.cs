using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Control message containing list readers parameters.
    /// </summary>
    public class ListReadersReq : JsonData<ListReadersReq>
    {
        /// <summary>
        /// Control message containing list readers parameters.
        /// </summary>
        [JsonProperty("onlyProcessableCards")]
        public bool OnlyProcessableCards { get; set; }
    }

    /// <summary>
    /// Control message containing list readers parameters.
    /// </summary>
    public class ListReadersResp : JsonData<ListReadersResp>
    {
        /// <summary>
        /// A JSON array containing zero or more strings. 
        /// </summary>
        [JsonProperty("readers")]
        public List<ReaderInfo> Readers { get; set; }
    }
}
