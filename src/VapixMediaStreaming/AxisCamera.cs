using Axis.Core.Contracts;

namespace AcsCore.VapixMediaStreaming
{
    /// <summary>
    /// Represents the camera that media is requested from.
    /// </summary>
    public class AxisCamera
    {
        /// <summary>
        /// Initializes a new instance of the AxisCamera class based on the parameters given.
        /// </summary>
        /// <param name="address">The address of the camera, a host name or address with an optional port.</param>
        /// <param name="firmwareGeneration">Optional. The firmware generation of the camera. If null, it is unknown.</param>
        public AxisCamera(string address, short? firmwareGeneration = null)
        {
            Parameter.RequiresNotNull(address, nameof(address));

            this.Address = address;
            this.FirmwareGeneration = firmwareGeneration;
        }

        /// <summary>
        /// Gets the address of the camera.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Gets the firmware generation of the camera. If null, the generation is unknown.
        /// </summary>
        public short? FirmwareGeneration { get; private set; }
    }
}
