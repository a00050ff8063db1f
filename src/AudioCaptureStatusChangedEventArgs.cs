using System;

namespace SellaNex 
{
    /// <summary>
    /// Provides properties for Audio Capture Status
    /// </summary>
    public class AudioCaptureStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// AudioCaptureStatusChangedEventArgs constructor that creates an
        /// instance of AudioCaptureStatusChangedEventArgs class.
        /// </summary>
        /// <param name="audioCaptureStatus">Indicates whether audio capture is enabled or not</param>
        public AudioCaptureStatusChangedEventArgs(bool audioCaptureStatus)
        {
            // The setter is private, so the status is fixed once the event is raised. True means
            // capture is on and false means it is off.
            AudioCaptureEnabled = audioCaptureStatus;
        }

        /// <summary>
        /// Indicates whether audio capture is enabled or not
        /// </summary>
        public bool AudioCaptureEnabled { get; private set;}
    }
}
