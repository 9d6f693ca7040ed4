/*
 * JSON request parameters: the handle IDs to act on and an optional force size.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace MTPFetcher
{
    [JsonObject("param")]
    class Param
    {
        [JsonProperty("handle_id")]
        public UInt32[] HandleIds { get; set; }

        /// <summary>
        /// Populate fills in 0 when "force_size" is absent.
        /// </summary>
        [JsonProperty("force_size", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(0)]
        public uint ForceSize { get; set; }
    }

}
