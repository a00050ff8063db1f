/*
 * Event data naming an audio device and its instance string, both set once through the constructor
 * and read-only afterwards.
 */
using System;

namespace SellaNex
{
    public class AudioDeviceChangedEventArgs : EventArgs
    {
        public string AudioDeviceName { get; private set; }
        public string AudioDeviceInstance { get; private set; }

        public AudioDeviceChangedEventArgs(string audioDeviceName, string audioDeviceInstance)
        {
            AudioDeviceName = audioDeviceName;
            AudioDeviceInstance = audioDeviceInstance;
        }
    }
}
