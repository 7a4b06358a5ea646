using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;

namespace AcsCore.FrameProcessing
{
    /// <summary>
    /// The parts of the picture that are painted over with solid black, read from JSON.
    /// </summary>
    [JsonObject]
    public class VideoRedactionConfiguration
    {
        /// <summary>
        /// Rectangles in coordinates relative to the picture: 0 is the left or top edge, 1 the right
        /// or bottom edge. Parts outside the picture are ignored.
        /// </summary>
        [JsonProperty]
        public IList<RectangleF> Rectangles { get; set; }
    }
}
