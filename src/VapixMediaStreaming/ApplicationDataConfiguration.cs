namespace AcsCore.VapixMediaStreaming
{
    /// <summary>
    /// Contains configuration for application data that should be requested from a device.
    /// </summary>
    public class ApplicationDataConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the ApplicationDataConfiguration class based on the parameters given.
        /// </summary>
        /// <param name="applicationDataFormat">The format of the application data.</param>
        /// <param name="subscriptionFilters">Optional. Query-formatted subscription filters appended to the request.</param>
        public ApplicationDataConfiguration(ApplicationDataFormat applicationDataFormat, string subscriptionFilters = null)
        {
            this.ApplicationDataFormat = applicationDataFormat;
            this.SubscriptionFilters = subscriptionFilters;
        }

        /// <summary>
        /// Gets the format of the application data.
        /// </summary>
        public ApplicationDataFormat ApplicationDataFormat { get; private set; }

        /// <summary>
        /// Gets the subscription filters, already query-formatted.
        /// </summary>
        public string SubscriptionFilters { get; private set; }
    }
}
