namespace AcsCore.Export.Asf
{
    /// <summary>
    /// Asks for a digitally signed ASF file.
    /// </summary>
    public class AsfDigitalSignatureAttributes
    {
        /// <summary>
        /// Initializes a new instance of the AsfDigitalSignatureAttributes class.
        /// </summary>
        /// <param name="password">The signature password; null or empty signs without one.</param>
        public AsfDigitalSignatureAttributes(string password)
        {
            this.Password = password;
        }

        /// <summary>
        /// Gets the signature password, or null.
        /// </summary>
        public string Password { get; }
    }
}
