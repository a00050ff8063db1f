/*
 * Immutable value holding one audio device's display name, device path, volume level and mute
 * flag, all set only by the constructor.
 */
namespace SellaNex
{
    public struct AudioDevice
    {

        public string AudioDeviceDisplayName { get; private set; }
        public string DevicePath { get; private set; }
        public int Volume { get; private set; }
        public bool Mute { get; private set; }

        /// <summary>
        /// Chaining to this() zero-initialises the struct so its auto-properties can be assigned.
        /// </summary>
        public AudioDevice(string audioDeviceDisplayName, string devicePath, int volume, bool mute)
            : this()
        {
		    AudioDeviceDisplayName = audioDeviceDisplayName;
            DevicePath = devicePath;
            Volume = volume;
            Mute = mute;
        }

    }
}
