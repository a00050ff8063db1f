using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;

using DSColorSlider;

using NAudio.Mixer;
using NAudio.Wave;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SellaNex.Tests
{
    /// <summary>
    /// Each test hosts an AudioControl in a shown form, with AUDIO_DEVICES pointing at a device
    /// file of two Active microphones (the webcam's second) and a Disabled line in.
    /// </summary>
    public sealed class AudioControlTests : IDisposable
    {
        private const string Realtek = "Microphone (Realtek Audio)";
        private const string RealtekPath = @"\\?\SWD#MMDEVAPI#{0.0.1.00000000}.{8d2f4c1a}";
        private const string Webcam = "Microphone (HD Webcam C270)";
        private const string WebcamPath = @"\\?\usb#vid_046d&pid_0825&mi_02#6&2b0c1a0&0&0002#{65e8773d}\global";
        private const string WebcamMoniker = @"@device:pnp:\\?\usb#vid_046d&pid_0825&mi_00#6&2b0c1a0&0&0000#{65e8773d}\global";
        private const string GonePath = @"\\?\usb#vid_0d8c&pid_000c&mi_00#7&1a2b3c4d&0&0000#{65e8773d}\global";
        private static readonly string DeviceFile = Path.Combine(Path.GetTempPath(), "audio-devices-" + Process.GetCurrentProcess().Id + ".txt");
        private static readonly string Baseline = "Active\t" + Realtek + "\t" + RealtekPath + "\nActive\t" + Webcam + "\t" + WebcamPath + "\nDisabled\tLine In (Realtek Audio)\t\\\\?\\SWD#MMDEVAPI#{0.0.1.00000000}.{3c5e7a90}\n";

        private readonly Form _form = new Form();
        private readonly AudioControl _control = new AudioControl();

        static AudioControlTests()
        {
            File.WriteAllText(DeviceFile, Baseline);
            Environment.SetEnvironmentVariable("AUDIO_DEVICES", DeviceFile);
        }

        public AudioControlTests()
        {
            Environment.SetEnvironmentVariable("AUDIO_SERVICE", null);
            this._form.Controls.Add(this._control);
            this._form.Show();
            this._control.InitializeAudioControl();
        }

        public void Dispose()
        {
            this._form.Dispose();
        }

        private ToolStripDropDownButton List => this.Item<ToolStripDropDownButton>("tstripMicrophoneList");
        private ToolStripMenuItem[] Items => this.List.DropDownItems.Cast<ToolStripMenuItem>().ToArray();
        private ToolStripMenuItem Selected => this._control.GetSelectedAudioDeviceItem();
        private ColorSlider Slider => this._control.Controls.OfType<ColorSlider>().Single();
        private PictureBox Warning => this._control.Controls.OfType<PictureBox>().Single();

        [Fact]
        public void ListsEachActiveMicrophoneWithItsDevicePath()
        {
            Assert.True(this._control.AudioDeviceAvailable);
            Assert.Equal(new[] { Realtek, Webcam }, this.Items.Select(item => item.Text));
            Assert.Equal(new[] { RealtekPath, WebcamPath }, this.Items.Select(item => item.Tag));
        }

        [Fact]
        public void SelectsTheWebcamsOwnMicrophoneElseTheFirst()
        {
            this._control.SelectBuiltInAudioDeviceOf(WebcamMoniker);
            Assert.Same(this.Items[1], this.Selected);
            Assert.Equal(75, 100 - this.Slider.Value);
            Assert.True(this._control.AudioCaptureEnabled);

            this._control.SelectBuiltInAudioDeviceOf(WebcamMoniker.Replace("pid_0825", "pid_0990"));
            Assert.Equal(new[] { CheckState.Indeterminate, CheckState.Unchecked }, this.Items.Select(item => item.CheckState).ToArray());
            this._control.SelectBuiltInAudioDeviceOf(null);
            Assert.Same(this.Items[0], this.Selected);
        }

        [Fact]
        public void RestoresASavedMicrophoneOrShowsItAsNotAvailable()
        {
            this._control.LoadAudioDevice(new AudioDevice(Webcam, WebcamPath, 40, true));
            Assert.Same(this.Items[1], this.Selected);
            Assert.Equal(60, this.Slider.Value);
            Assert.Equal(40, MixerVolume(1));
            Assert.False(this._control.AudioCaptureEnabled);
            Assert.False(this.Warning.Visible);

            this._control.LoadAudioDevice(new AudioDevice("USB Headset", GonePath, 50, false));
            Assert.Equal(3, this.Items.Length);
            Assert.Same(this.Items[2], this.Selected);
            Assert.Equal("USB Headset [Not available]", this.Selected.Text);
            Assert.True(this.Selected.Font.Bold);
            Assert.False(this.Slider.Enabled);
            Assert.True(this.Warning.Visible);
        }

        [Fact]
        public void ClickingAMicrophoneSelectsItAppliesTheVolumeAndRaisesAudioDeviceChanged()
        {
            AudioDeviceChangedEventArgs changed = null;
            this._control.AudioDeviceChanged += (sender, e) => changed = e;
            this._control.SelectBuiltInAudioDeviceOf(null);
            this.Slider.Value = 30;

            this.Items[1].PerformClick();

            Assert.Equal(Webcam, this.List.Text);
            Assert.Equal(Webcam, this.List.ToolTipText);
            Assert.Equal(new[] { CheckState.Unchecked, CheckState.Indeterminate }, this.Items.Select(item => item.CheckState).ToArray());
            Assert.Equal(70, MixerVolume(1));
            Assert.Equal(Webcam, changed.AudioDeviceName);
            Assert.Equal(WebcamPath, changed.AudioDeviceInstance);
        }

        [Fact]
        public void ReleasingTheSliderSetsTheSelectedMicrophonesVolume()
        {
            this._control.SelectBuiltInAudioDeviceOf(WebcamMoniker);

            Send(this.Slider, "OnKeyDown", new KeyEventArgs(Keys.PageDown));
            Send(this.Slider, "OnKeyUp", new KeyEventArgs(Keys.PageDown));
            Assert.Equal(50, MixerVolume(1));

            var bottom = new MouseEventArgs(MouseButtons.Left, 1, 5, this.Slider.Height - 1, 0);
            Send(this.Slider, "OnMouseDown", bottom);
            Send(this.Slider, "OnMouseUp", bottom);
            Assert.Equal(0, MixerVolume(1));

            // A microphone without a device path is not listed, and the others keep their own mixer.
            try
            {
                WriteDevices(Baseline.Replace(RealtekPath, string.Empty));
                this._control.InitializeAudioControl();
                this._control.SelectBuiltInAudioDeviceOf(WebcamMoniker);
                Send(this.Slider, "OnKeyDown", new KeyEventArgs(Keys.PageDown));
                Send(this.Slider, "OnKeyUp", new KeyEventArgs(Keys.PageDown));
                Assert.Equal(50, MixerVolume(1));
            }
            finally
            {
                WriteDevices(Baseline);
            }
        }

        [Fact]
        public void MuteButtonFlipsCaptureAndShowsItsState()
        {
            var states = new List<bool>();
            this._control.AudioCapturingStatusChanged += (sender, e) => states.Add(e.AudioCaptureEnabled);
            this._control.SelectBuiltInAudioDeviceOf(WebcamMoniker);
            var mute = this.Item<ToolStripButton>("tstripVolumeLevel");

            mute.PerformClick();
            Assert.Equal("Microphone is muted.", mute.ToolTipText);
            Assert.Equal(Pixel("mute"), ((Bitmap)mute.Image).GetPixel(0, 0));

            mute.PerformClick();
            Assert.Equal("Microphone is NOT muted (at least for device selected)", mute.ToolTipText);
            Assert.Equal(Pixel("unmute"), ((Bitmap)mute.Image).GetPixel(0, 0));
            Assert.Equal(new[] { false, true }, states);
        }

        [Fact]
        public void GetSelectedAudioDeviceGivesWhatTheHostSaves()
        {
            Assert.Null(this._control.GetSelectedAudioDevice());

            this._control.LoadAudioDevice(new AudioDevice("USB Headset", GonePath, 50, true));
            var saved = this._control.GetSelectedAudioDevice().Value;

            Assert.Equal("USB Headset", saved.AudioDeviceDisplayName);
            Assert.Equal(GonePath, saved.DevicePath);
            Assert.Equal(75, saved.Volume);
            Assert.False(saved.Mute);
        }

        [Fact]
        public void SettingsButtonOpensTheRecordingTabOfTheSoundSettings()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var log = Path.Combine(folder, "arguments");
            File.WriteAllText(Path.Combine(folder, "rundll32.exe"), "#!/bin/sh\necho \"$*\" > " + log + ".new && mv " + log + ".new " + log + "\n");
            Process.Start("chmod", "+x " + Path.Combine(folder, "rundll32.exe")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));

            this.Item<ToolStripButton>("tstripSettings").PerformClick();

            Assert.True(WaitFor(() => File.Exists(log)));
            Assert.Equal("shell32.dll,Control_RunDLL mmsys.cpl,,1\n", File.ReadAllText(log));
        }

        [Fact]
        public void MuteButtonAsksForTheStoppedAudioServiceAndResumesOnceItRuns()
        {
            Environment.SetEnvironmentVariable("AUDIO_SERVICE", "Stopped");
            this._control.InitializeAudioControl();
            this._control.SelectBuiltInAudioDeviceOf(WebcamMoniker);
            var mute = this.Item<ToolStripButton>("tstripVolumeLevel");
            var settings = this.Item<ToolStripButton>("tstripSettings");
            Assert.StartsWith("Windows Audio service is not running.", mute.ToolTipText);

            var requests = 0;
            EventHandler leaveStopped = (sender, e) => requests++;
            this._control.EnableAudioServiceRequested += leaveStopped;
            mute.PerformClick();
            Assert.Equal(1, requests);
            Assert.Empty(this.Items);
            Assert.False(this.List.Enabled || this.Slider.Enabled || settings.Enabled || this._control.AudioCaptureEnabled);

            this._control.EnableAudioServiceRequested -= leaveStopped;
            this._control.EnableAudioServiceRequested += (sender, e) => Environment.SetEnvironmentVariable("AUDIO_SERVICE", "Running");
            mute.PerformClick();
            Assert.Same(this.Items[1], this.Selected);
            Assert.True(this.List.Enabled && this.Slider.Enabled && settings.Enabled && this._control.AudioCaptureEnabled);
        }

        [Fact]
        public void MarksTheSelectedMicrophoneNotAvailableWhileItIsGone()
        {
            AudioCaptureRequestedEventArgs requested = null;
            this._control.AudioCaptureRequested += (sender, e) => requested = e;
            this._control.SelectBuiltInAudioDeviceOf(WebcamMoniker);
            // A control whose handle is not created yet follows the change too.
            var unshown = new AudioControl();
            unshown.InitializeAudioControl();
            unshown.SelectBuiltInAudioDeviceOf(WebcamMoniker);
            try
            {
                WriteDevices(Baseline.Replace("Active\t" + Webcam, "UnPlugged\t" + Webcam));
                Assert.True(WaitFor(() => this.Items[1].Text != Webcam));
                Assert.True(WaitFor(() => unshown.GetSelectedAudioDeviceItem().Text == Webcam + " [Not available]"));
                WriteDevices(Baseline.Replace("Active\t" + Webcam + "\t" + WebcamPath + "\n", string.Empty));
                WaitFor(() => false, 1500);
                Assert.Equal(Webcam + " [Not available]", this.Items[1].Text);
                Assert.True(this.Items[1].Font.Bold);
                Assert.False(this.Slider.Enabled);
                Assert.True(this.Warning.Visible);

                WriteDevices(Baseline);
                Assert.True(WaitFor(() => this.Items[1].Text == Webcam && requested != null));
                Assert.False(this.Items[1].Font.Bold);
                Assert.True(this.Slider.Enabled);
                Assert.Equal(Webcam, requested.AudioDeviceName);
                Assert.Equal(WebcamPath, requested.AudioDeviceInstance);
            }
            finally
            {
                unshown.Dispose();
                WriteDevices(Baseline);
            }
        }

        [Fact]
        public void ShowsTheNewNameOfARenamedMicrophoneInItsItemOnly()
        {
            this._control.SelectBuiltInAudioDeviceOf(WebcamMoniker);
            bool? renamedOffTheUiThread = null;
            this.Items[0].TextChanged += (sender, e) => renamedOffTheUiThread = this._control.InvokeRequired;
            try
            {
                WriteDevices(Baseline.Replace(Realtek, "Desk Microphone"));
                Assert.True(WaitFor(() => this.Items[0].Text == "Desk Microphone"));
                Assert.False(renamedOffTheUiThread);
                Assert.Equal(Webcam, this.List.Text);
                Assert.Equal(Webcam, this.List.ToolTipText);
            }
            finally
            {
                WriteDevices(Baseline);
            }
        }

        private T Item<T>(string name) where T : ToolStripItem
        {
            return (T)this._control.Controls.OfType<ToolStrip>().Select(strip => strip.Items[name]).First(item => item != null);
        }

        private static int MixerVolume(int waveInDevice)
        {
            using (var waveIn = new WaveInEvent { DeviceNumber = waveInDevice })
            {
                return (int)Math.Round(waveIn.GetMixerLine().Controls.OfType<UnsignedMixerControl>().First().Percent);
            }
        }

        private static Color Pixel(string image)
        {
            var resources = new ResourceManager("SellaNex.Properties.Resources", typeof(AudioControl).Assembly);
            return ((Bitmap)resources.GetObject(image)).GetPixel(0, 0);
        }

        // Input as the slider receives it from the window system.
        private static void Send(Control control, string handler, EventArgs e)
        {
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }

        // The monitor reads the file on its own thread, so it is replaced in one step.
        private static void WriteDevices(string devices)
        {
            File.WriteAllText(DeviceFile + ".new", devices);
            File.Replace(DeviceFile + ".new", DeviceFile, null);
        }

        private static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            for (var end = DateTime.Now.AddMilliseconds(milliseconds); !condition() && DateTime.Now < end; Thread.Sleep(20))
            {
                Application.DoEvents();
            }

            return condition();
        }
    }
}
