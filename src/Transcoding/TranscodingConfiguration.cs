/*
 * Transcoding settings read from JSON: redaction settings feed the frame processor, and the
 * encoding format is written as its enum name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using AcsCore.FrameProcessing;

namespace AcsCore.Transcoding
{
    [JsonObject]
    public class TranscodingConfiguration
    {
        [JsonProperty]
        public VideoRedactionConfiguration VideoRedactionConfiguration { get; set; }

        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        public TranscodingVideoEncodingFormat VideoEncodingFormat { get; set; }
    }
}
