using System;

namespace SellaNex 
{
    /// <summary>
    /// Provides data for AudioCaptureRequested events
    /// </summary>
    public class AudioCaptureRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// Audio Device instance of the device being requested for capture
        /// </summary>
        private readonly string _audioDeviceInstance;

        /// <summary>
        /// Audio device name to request for capture
        /// </summary>
        private readonly string _audioDeviceName;

         /// <summary>
        /// AudioCaptureRequestedEventArgs constructor that creates an
        /// instance of AudioCaptureRequestedEventArgs class.
        /// </summary>
        /// <param name="audioDeviceName"> Audio device name to request for capture</param>
        /// <param name="audioDeviceInstance"> Audio Device instance of the device being requested for capture</param>
        public AudioCaptureRequestedEventArgs(string audioDeviceName, string audioDeviceInstance)
        {
            // Both values are stored exactly as passed, with no check, so either may be null or
            // empty and handlers must allow for that. The fields are readonly, so every handler of
            // one event sees the same device.
            _audioDeviceName = audioDeviceName;
            _audioDeviceInstance = audioDeviceInstance;
         }

        /// <summary>
        /// Audio device name to request for capture
        /// </summary>
        public string AudioDeviceName
        {
            // There is no setter, so a handler cannot change the requested device for later
            // handlers.
            get
            {
                return _audioDeviceName;
            }
        }

        /// <summary>
        /// Audio Device instance of the device being requested for capture
        /// </summary>
        public string AudioDeviceInstance
        {
            // This is kept apart from the name so that two devices which share a display name can
            // still be told apart.
            get
            {
                return _audioDeviceInstance;
            }
        }
     }
}
