// Stand-in for the MediaInputDeviceUtilities library, which maps webcams to their microphones
// and watches Windows' Core Audio devices. Here the devices are the lines of the text file named
// by AUDIO_DEVICES (tab-separated: state, name, device path), the same file that the winmm
// stand-in reads, so wave-in device N is the N-th Active line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace CoreAudio
{
    public enum DeviceStates
    {
        Active = 1,
        Disabled = 2,
        NotPresent = 4,
        UnPlugged = 8
    }
}

namespace MediaInputDeviceUtilities
{
    using CoreAudio;

    public class DeviceInfo
    {
        public bool deviceFound;
        public string deviceId;
        public string devicePath;
    }

    public class DeviceDetails
    {
        public string DevicePath { get; internal set; }
        public string DeviceName { get; internal set; }
        internal DeviceStates State { get; set; }

        internal static List<DeviceDetails> ReadDeviceFile()
        {
            var fileName = Environment.GetEnvironmentVariable("AUDIO_DEVICES");
            var devices = new List<DeviceDetails>();
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                return devices;
            }

            foreach (var fields in File.ReadAllLines(fileName).Select(line => line.Split('\t')).Where(fields => fields.Length >= 3))
            {
                DeviceStates state;
                if (Enum.TryParse(fields[0], out state))
                {
                    devices.Add(new DeviceDetails { State = state, DeviceName = fields[1], DevicePath = fields[2] });
                }
            }

            return devices;
        }
    }

    public static class AudioVideoMapper
    {
        public static IList<DeviceInfo> GetSystemAudioDevices()
        {
            return ActiveDevices().Select(device => new DeviceInfo { deviceFound = true, devicePath = device.DevicePath }).ToList();
        }

        /// <summary>
        /// Finds the microphone on the same USB device as the webcam: the same vendor and product
        /// ids and the same parent instance, whatever the interface number.
        /// </summary>
        public static DeviceInfo FindAudioDeviceFor(string videoDeviceMoniker)
        {
            var webcam = UsbDeviceKey(videoDeviceMoniker);
            var devices = ActiveDevices();
            for (int waveInDevice = 0; webcam != null && waveInDevice < devices.Count; waveInDevice++)
            {
                if (webcam == UsbDeviceKey(devices[waveInDevice].DevicePath))
                {
                    return new DeviceInfo { deviceFound = true, deviceId = waveInDevice.ToString(), devicePath = devices[waveInDevice].DevicePath };
                }
            }

            return new DeviceInfo { deviceFound = false };
        }

        private static List<DeviceDetails> ActiveDevices()
        {
            return DeviceDetails.ReadDeviceFile().Where(device => device.State == DeviceStates.Active).ToList();
        }

        // "...usb#vid_046d&pid_0825&mi_02#6&2b0c1a0&0&0002#{...}" gives "vid_046d&pid_0825#6&2b0c1a0&0".
        private static string UsbDeviceKey(string path)
        {
            var parts = (path ?? string.Empty).ToLowerInvariant().Split('#');
            if (parts.Length < 3 || !parts[0].EndsWith("usb"))
            {
                return null;
            }

            var ids = parts[1].Split('&');
            var instanceEnd = parts[2].LastIndexOf('&');
            return ids.Length < 2 || instanceEnd < 0 ? null : ids[0] + "&" + ids[1] + "#" + parts[2].Substring(0, instanceEnd);
        }
    }

    public class DeviceEventArgs : EventArgs
    {
        public DeviceDetails DeviceDetails { get; internal set; }
    }

    public class DeviceAddedEventArgs : DeviceEventArgs
    {
    }

    public class DeviceRemovedEventArgs : DeviceEventArgs
    {
    }

    public class DevicePropertyValueChangedEventArgs : DeviceEventArgs
    {
    }

    public class DeviceStateChangedEventArgs : DeviceEventArgs
    {
        public DeviceStates DwNewState { get; internal set; }
    }

    /// <summary>
    /// Reads the device file about every half second on a timer thread and raises an event for
    /// each device that came, went, changed its state or its name since the last reading.
    /// </summary>
    public sealed class AudioDeviceMonitor
    {
        private List<DeviceDetails> _devices = DeviceDetails.ReadDeviceFile();
        private readonly Timer _timer;

        private AudioDeviceMonitor()
        {
            this._timer = new Timer(this.Poll, null, 500, Timeout.Infinite);
        }

        public static AudioDeviceMonitor Instance { get; } = new AudioDeviceMonitor();

        public event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        public event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;
        public event EventHandler<DeviceStateChangedEventArgs> DeviceStateChanged;
        public event EventHandler<DevicePropertyValueChangedEventArgs> DevicePropertyValueChanged;

        private void Poll(object state)
        {
            var devices = DeviceDetails.ReadDeviceFile();
            foreach (var device in devices)
            {
                var previous = this._devices.FirstOrDefault(old => old.DevicePath == device.DevicePath);
                if (previous == null)
                {
                    this.DeviceAdded?.Invoke(this, new DeviceAddedEventArgs { DeviceDetails = device });
                    continue;
                }

                if (previous.State != device.State)
                {
                    this.DeviceStateChanged?.Invoke(this, new DeviceStateChangedEventArgs { DeviceDetails = device, DwNewState = device.State });
                }

                if (previous.DeviceName != device.DeviceName)
                {
                    this.DevicePropertyValueChanged?.Invoke(this, new DevicePropertyValueChangedEventArgs { DeviceDetails = device });
                }
            }

            foreach (var removed in this._devices.Where(old => devices.All(device => device.DevicePath != old.DevicePath)))
            {
                this.DeviceRemoved?.Invoke(this, new DeviceRemovedEventArgs { DeviceDetails = removed });
            }

            this._devices = devices;
            this._timer.Change(500, Timeout.Infinite);
        }
    }
}
