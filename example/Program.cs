using System;
using System.Windows.Forms;

using SellaNex;

namespace Example
{
    /// <summary>
    /// A host form for the AudioControl. Usage: Example.exe [webcam moniker]
    /// or Example.exe --saved NAME PATH VOLUME MUTE (as printed when the form closes).
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var audioControl = new AudioControl();
            var form = new Form { Text = "Microphone", ClientSize = audioControl.Size };
            form.Controls.Add(audioControl);

            audioControl.AudioDeviceChanged += (sender, e) =>
                Console.WriteLine("AudioDeviceChanged: {0} {1}", e.AudioDeviceName, e.AudioDeviceInstance);
            audioControl.AudioCapturingStatusChanged += (sender, e) =>
                Console.WriteLine("AudioCapturingStatusChanged: capture enabled = {0}", e.AudioCaptureEnabled);
            audioControl.AudioCaptureRequested += (sender, e) =>
                Console.WriteLine("AudioCaptureRequested: {0} {1}", e.AudioDeviceName, e.AudioDeviceInstance);
            audioControl.EnableAudioServiceRequested += (sender, e) =>
            {
                // The host starts the audio service; here that is the stand-in's variable.
                Console.WriteLine("EnableAudioServiceRequested: starting the audio service");
                Environment.SetEnvironmentVariable("AUDIO_SERVICE", "Running");
            };
            form.FormClosing += (sender, e) =>
            {
                var device = audioControl.GetSelectedAudioDevice();
                Console.WriteLine(device.HasValue
                    ? string.Format("Selected: --saved '{0}' '{1}' {2} {3}", device.Value.AudioDeviceDisplayName, device.Value.DevicePath, device.Value.Volume, device.Value.Mute)
                    : "Selected: none");
            };

            audioControl.InitializeAudioControl();
            if (args.Length == 5 && args[0] == "--saved")
            {
                audioControl.LoadAudioDevice(new AudioDevice(args[1], args[2], int.Parse(args[3]), bool.Parse(args[4])));
            }
            else
            {
                audioControl.SelectBuiltInAudioDeviceOf(args.Length > 0 ? args[0] : null);
            }

            Application.Run(form);
        }
    }
}
