using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AcsCore.VapixMediaStreaming.Private
{
    /// <summary>
    /// Abstracts building of query strings for URLs.
    /// </summary>
    internal class UrlQueryParts
    {
        /// <summary>
        /// Adds a query parameter with a string value to this set of queries.
        /// </summary>
        /// <param name="parameter">The name of the parameter, from MediaUrlParameters.</param>
        /// <param name="value">The value of the parameter.</param>
        public void Add(string parameter, string value)
        {
            // Names and values are joined as given without URL encoding, so callers must pass
            // query-safe text.
            this.parts.Add(string.Format(CultureInfo.InvariantCulture, "{0}={1}", parameter, value));
        }

        /// <summary>
        /// Adds a query parameter with an integer value to this set of queries.
        /// </summary>
        /// <param name="parameter">The name of the parameter, from MediaUrlParameters.</param>
        /// <param name="value">The value of the parameter.</param>
        public void Add(string parameter, int value)
        {
            this.Add(parameter, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// <see cref="object.ToString"/>
        /// </summary>
        /// <returns>The query parts joined with '&amp;'.</returns>
        public override string ToString()
        {
            // Aggregate with no seed throws InvalidOperationException when no parts were added.
            // The builder avoids this because its video step always adds at least one part.
            return this.parts.Aggregate((workingSentence, next) => workingSentence + "&" + next);
        }

        /// <summary>
        /// Parts keep insertion order, and duplicate names are kept rather than merged.
        /// </summary>
        private readonly List<string> parts = new List<string>();
    }
}
