using System;

namespace AcsCore.Export
{
    /// <summary>
    /// What an export file records about its recording: the camera, the end of the exported
    /// interval, the trigger, the mounting, the video port, dewarping, the transform table and notes.
    /// </summary>
    public class AxisExportAttributes
    {
        private readonly byte[] transformTable;

        /// <summary>
        /// Initializes a new instance of the AxisExportAttributes class.
        /// </summary>
        /// <param name="cameraId">The id of the camera that recorded the video.</param>
        /// <param name="cameraName">The name of the camera that recorded the video.</param>
        /// <param name="stopTime">The end of the exported interval, in UTC.</param>
        /// <param name="tiltOrientation">How the camera is mounted.</param>
        /// <param name="triggerName">Optional. The name of what triggered the recording.</param>
        /// <param name="videoPort">Optional. The camera's video port that the recording comes from.</param>
        /// <param name="dewarpAttributes">Optional. Dewarping of a fisheye lens.</param>
        /// <param name="transformTable">Optional. The transform table to store with the video.</param>
        /// <param name="notes">Optional. Notes on the recording.</param>
        public AxisExportAttributes(
            string cameraId,
            string cameraName,
            DateTime stopTime,
            FilePlayerTiltOrientation tiltOrientation,
            string triggerName = null,
            int? videoPort = null,
            FilePlayerDewarpAttributes dewarpAttributes = null,
            byte[] transformTable = null,
            string notes = null)
        {
            this.CameraId = cameraId;
            this.CameraName = cameraName;
            this.StopTime = stopTime;
            this.TiltOrientation = tiltOrientation;
            this.TriggerName = triggerName;
            this.VideoPort = videoPort;
            this.DewarpAttributes = dewarpAttributes;
            this.transformTable = transformTable;
            this.Notes = notes;
        }

        /// <summary>
        /// Gets the id of the camera that recorded the video.
        /// </summary>
        public string CameraId { get; }

        /// <summary>
        /// Gets the name of the camera that recorded the video.
        /// </summary>
        public string CameraName { get; }

        /// <summary>
        /// Gets the end of the exported interval, in UTC.
        /// </summary>
        public DateTime StopTime { get; }

        /// <summary>
        /// Gets how the camera is mounted.
        /// </summary>
        public FilePlayerTiltOrientation TiltOrientation { get; }

        /// <summary>
        /// Gets the name of what triggered the recording, or null.
        /// </summary>
        public string TriggerName { get; }

        /// <summary>
        /// Gets the camera's video port that the recording comes from, or null.
        /// </summary>
        public int? VideoPort { get; }

        /// <summary>
        /// Gets the dewarping of a fisheye lens, or null when the lens is not a fisheye.
        /// </summary>
        public FilePlayerDewarpAttributes DewarpAttributes { get; }

        /// <summary>
        /// Gets the notes on the recording, or null.
        /// </summary>
        public string Notes { get; }

        /// <summary>
        /// Gets the transform table given to the constructor, or null.
        /// </summary>
        public byte[] GetTransformTable()
        {
            return this.transformTable;
        }
    }
}
