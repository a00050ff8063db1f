/*
 * Lists the machine's audio capture devices in a drop-down, lets the user pick one, sets its mixer
 * volume from an inverted slider and toggles capture on and off. InitializeAudioControl builds the
 * menu items, each tagged with a device path. SelectAudioDevice or its two wrappers then chooses
 * one of those items. It is either the built-in microphone mapped from a webcam moniker, or a
 * previously saved AudioDevice restored with its volume and mute state. The chosen item is the
 * single one in CheckState.Indeterminate, which every later lookup relies on. Device monitor
 * callbacks, menu clicks and the mute button update item text, enable or disable the volume UI and
 * raise events to the host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using DsServiceController;

using MediaInputDeviceUtilities;

using NAudio;
using NAudio.Mixer;
using NAudio.Wave;

namespace SellaNex
{
    /// <summary>
    /// Subscribes to the shared AudioDeviceMonitor only when the OS major version is 6 or higher.
    /// Dispose removes the handlers under the same check, so the subscriptions stay paired.
    /// </summary>
    public class AudioControl : UserControl
    {
        #region Private Fields

        /// <summary>
        /// Marks a device that is not present. The menu text doubles as the availability flag: code
        /// tests for this suffix with Contains and strips it with Replace, and GetMixerLineControl
        /// refuses any item carrying it.
        /// </summary>
        private const string _notAvailableString = " [Not available]";
        /// <summary>
        /// True means capture is on. Setting it through AudioCaptureEnabled changes no UI; the mute
        /// icon follows only on the next UpdateAudioCapturingStatus call.
        /// </summary>
        private bool _audioCaptureEnabled;
        /// <summary>
        /// Guards both adding and raising AudioCapturingStatusChanged, so a handler cannot be added
        /// or removed while the event is being raised.
        /// </summary>
        private readonly object _audioCapturingStatusChangedLock = new object();
        /// <summary>
        /// Same role as the lock above, for AudioDeviceChanged.
        /// </summary>
        private readonly object _audioDeviceChangedLock = new object();
        /// <summary>
        /// Kept with _previousSelectedAudioDevice so EnableAudioService can repeat the last
        /// SelectAudioDevice call once the audio service is running.
        /// </summary>
        private string _videoDeviceMoniker;
        /// <summary>
        /// Every lookup searches this list, by Tag path or by the Indeterminate state. It holds the
        /// wave-in items built by UpdateAudioControlDropDown plus any placeholder added for a saved
        /// device that is not present.
        /// </summary>
        private readonly List<ToolStripMenuItem> _toolStripMenuItems = new List<ToolStripMenuItem>();
        private AudioDevice? _previousSelectedAudioDevice;

        #endregion Private Fields

        #region Private Components

        private IContainer components;
        private ToolStrip tstripSettingsContainer;
        private ToolStrip tstripMicrophoneVolume;
        private ToolStrip tstripMicrophone;
        private ToolStripButton tstripSettings;
        private ToolStripDropDownButton tstripMicrophoneList;
        private PictureBox pbxWarningImage;
        private ToolTip ttpVolumeLevel;
        internal DSColorSlider.ColorSlider clrTrackBar;
        private ToolStripButton tstripVolumeLevel;

        #endregion Private Components

        #region Constructors

        public AudioControl()
        {
            // The designer-built children must exist before the monitor handlers are attached,
            // because those handlers touch them.
            this.InitializeComponent();
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // Version 6 and later are the systems where the monitor's device notifications are
                // used; on earlier ones the menu only changes when it is rebuilt.
                this.AddAudioDeviceMonitorEventHandlers();
            }
        }

        #endregion Constructors

        #region Public Properties

        public bool AudioCaptureEnabled
        {
            get { return this._audioCaptureEnabled; }
            set { this._audioCaptureEnabled = value; }
        }

        /// <summary>
        /// Set true by UpdateAudioControlDropDown when it built at least one item, and set false by
        /// SelectAudioDevice when selection finds no items at all.
        /// </summary>
        public bool AudioDeviceAvailable { get; private set; }

        #endregion Public Properties

        #region Public Methods

        protected override void OnVisibleChanged(EventArgs e)
        {
            // Closes an open device list so it is not left showing while the control is hidden.
            this.tstripMicrophoneList.HideDropDown();
            base.OnVisibleChanged(e);
        }

        /// <summary>
        /// Must run before any selection call, since selection only searches the items built here.
        /// </summary>
        public void InitializeAudioControl()
        {
            this.UpdateAudioControlDropDown();
        }

        public void SelectBuiltInAudioDeviceOf(string webcamMoniker)
        {
            // A null saved device makes SelectAudioDevice take the first-time path, which maps the
            // webcam to its built-in microphone.
            SelectAudioDevice(webcamMoniker, null);
        }

        public void LoadAudioDevice(AudioDevice audioDevice)
        {
            // The saved device path restores the stored volume and mute state instead of the
            // defaults.
            SelectAudioDevice(null, audioDevice);
        }

        /// <summary>
        /// Returns whether a device is selected. With the service stopped it disables the whole
        /// control and returns true only if a saved device was given. Otherwise it returns true
        /// whenever any item exists, even if the chosen one is a not-present placeholder. Both
        /// arguments are stored first so EnableAudioService can replay the call.
        /// </summary>
        public bool SelectAudioDevice(string videoDeviceMoniker, AudioDevice? previousSelectedAudioDevice)
        {
            // Clears the previous Indeterminate mark, so exactly one item ends up selected after
            // this call.
            this.UncheckAllToolStripMenuItems();
            this._videoDeviceMoniker = videoDeviceMoniker;
            this._previousSelectedAudioDevice = previousSelectedAudioDevice;
            // When the service is stopped, no mixer can be reached. Settings, slider and list are
            // greyed out, and capture is forced off so the icon shows the service tooltip.
            if (IsAudioServiceStopped())
            {
                this.tstripSettings.Enabled = this.clrTrackBar.Enabled = this.tstripMicrophoneList.Enabled = false;
                this._audioCaptureEnabled = false;
                this.UpdateAudioCapturingStatus();

                return previousSelectedAudioDevice.HasValue;
            }

            this.tstripSettings.Enabled = this.clrTrackBar.Enabled = this.tstripMicrophoneList.Enabled = true;

            // Without a saved device the webcam moniker decides the item. With one, its device
            // path decides, and a missing device gets a placeholder.
            var audioDeviceItemForCurrentVideoDevice = !previousSelectedAudioDevice.HasValue
                ? this.UpdateUiValuesForFirstTime(videoDeviceMoniker)
                : this.UpdateUiValuesForPreviousSelectedDevice(previousSelectedAudioDevice);

            if (this._toolStripMenuItems.Count > 0)
            {
                if (previousSelectedAudioDevice.HasValue)
                {
                    // Only a restored device pushes its saved volume to the hardware mixer. The
                    // first-time path sets just the slider to 25 and leaves the mixer level as it
                    // was.
                    this.SetVolume(audioDeviceItemForCurrentVideoDevice, previousSelectedAudioDevice.Value.Volume);
                }

                return true;
            }

            // No items means there is nothing to select, so the volume UI is disabled and the
            // warning image shown.
            this.DisableAudioControl();
            this.AudioDeviceAvailable = false;

            return false;
        }

        public static bool IsAudioServiceStopped()
        {
            // Queried on every call rather than cached, so a service started or stopped elsewhere
            // is noticed on the next check.
            return new ServiceController().IsStopped(ServiceType.AudioOnly);
        }

        /// <summary>
        /// The volume is a 0 to 100 percent. Any exception from opening or writing the mixer is
        /// swallowed, so the call is a no-op when the device cannot be reached.
        /// </summary>
        public void SetVolume(ToolStripMenuItem toolStripMenuItem, int volume)
        {
            try
            {
                var unsignedMixerControl = this.GetMixerLineControl(toolStripMenuItem);
                if (unsignedMixerControl != null)
                {
                    unsignedMixerControl.Percent = volume;
                }
            }
            catch (Exception)
            {
                // if the device is used by another app, this is not supported
                // in any way ignore for the moment.
            }
        }

        /// <summary>
        /// Besides returning the first unsigned control of the device's mixer line, this sets the
        /// volume UI: it is enabled when the item is usable and disabled otherwise. It returns null
        /// for a null item, a not-present item, or an MmException.
        /// </summary>
        public UnsignedMixerControl GetMixerLineControl(ToolStripMenuItem toolStripMenuItem)
        {
            if (toolStripMenuItem != null && !toolStripMenuItem.Text.Contains(_notAvailableString))
            {
                tstripMicrophoneVolume.Enabled = clrTrackBar.Enabled = true;
                this.pbxWarningImage.Visible = false;

                try
                {
                    // DeviceNumber is the position of the item's device path in the system device
                    // list, which is indexed by wave-in number, so devices left out of the menu do
                    // not shift the numbers of the others.
                    using (WaveInEvent waveIn = new WaveInEvent() { DeviceNumber = AudioVideoMapper.GetSystemAudioDevices().ToList().FindIndex(device => device.devicePath == (string)toolStripMenuItem.Tag) })
                    {
                        // Returning from inside the using disposes the wave-in object, and only
                        // the control obtained from its mixer line is kept.
                        return waveIn.GetMixerLine().Controls.OfType<UnsignedMixerControl>().FirstOrDefault();
                    }
                }
                catch (MmException)
                {
                }
            }

            this.DisableAudioControl();
            return null;
        }

        /// <summary>
        /// Builds the saved form of the selection. The suffix is stripped from the name, and the
        /// volume is the inverted slider, so slider 25 gives volume 75. Mute is the inverse of the
        /// capture flag. Returns null when no item is Indeterminate.
        /// </summary>
        public AudioDevice? GetSelectedAudioDevice()
        {
            foreach (var item in this._toolStripMenuItems.Where(toolStripMenuItem => toolStripMenuItem.CheckState == CheckState.Indeterminate))
            {
                return new AudioDevice(
                    item.Text.Replace(_notAvailableString, string.Empty),
                    item.Tag.ToString(),
                    100 - this.clrTrackBar.Value,
                    !this.AudioCaptureEnabled);
            }

            return null;
        }

        public ToolStripMenuItem GetSelectedAudioDeviceItem()
        {
            // Null when nothing is selected. SetVolume then passes null to GetMixerLineControl,
            // which disables the volume UI.
            return this._toolStripMenuItems.FirstOrDefault(toolStripMenuItem => toolStripMenuItem.CheckState == CheckState.Indeterminate);
        }

        #endregion Public Methods

        #region Private Methods

        private void DisableAudioControl()
        {
            tstripMicrophoneVolume.Enabled = clrTrackBar.Enabled = false;
            pbxWarningImage.Visible = true;
        }

        private void EnableAudioControl()
        {
            tstripMicrophoneVolume.Enabled = clrTrackBar.Enabled = true;
            pbxWarningImage.Visible = false;
        }

        /// <summary>
        /// Rebuilds the menu from scratch. Old items lose their click handler before removal, so a
        /// discarded item cannot still raise AudioDeviceChanged.
        /// </summary>
        private void UpdateAudioControlDropDown()
        {
            this.ClearAudioDeviceList();
            this._toolStripMenuItems.Clear();
            // A stopped service yields an empty list. That fails the count check below, so no
            // items are built and AudioDeviceAvailable ends false.
            IList<DeviceInfo> systemAudioDevices = IsAudioServiceStopped() ?
                new List<DeviceInfo>() :
                AudioVideoMapper.GetSystemAudioDevices();
            try
            {
                // The system list is indexed by wave-in number, so it must cover every wave-in
                // index. If it is shorter, no items are built at all.
                if (systemAudioDevices.Count >= WaveIn.DeviceCount)
                {
                    // Example: three wave-in devices whose system entries have paths "a", "" and
                    // "c" give two items, tagged "a" and "c".
                    for (int waveInDevice = 0; waveInDevice < WaveIn.DeviceCount; waveInDevice++)
                    {
                        if (!string.IsNullOrEmpty(systemAudioDevices[waveInDevice].devicePath))
                        {
                            // Menu items are built only for wave-in indices whose system device
                            // has a path. The volume control finds the wave-in number again from
                            // that path, so a skipped index does not move the later items' numbers.
                            var microphoneDeviceMenuItem = new ToolStripMenuItem(WaveIn.GetCapabilities(waveInDevice).ProductName)
                            {
                                Tag = systemAudioDevices[waveInDevice].devicePath
                            };
                            this._toolStripMenuItems.Add(microphoneDeviceMenuItem);
                        }
                    }
                }
            }
            catch (MmException)
            {
                // The count check after the loop overwrites this value, so the flag finally
                // reflects the items added before the exception.
                this.AudioDeviceAvailable = false;
            }

            foreach (ToolStripMenuItem toolStripMenuItem in this._toolStripMenuItems)
            {
                this.tstripMicrophoneList.DropDownItems.Add(toolStripMenuItem);
                // Each item gets exactly one click handler here. ClearAudioDeviceList removes it
                // again before the next rebuild.
                toolStripMenuItem.Click += this.stripMenuItem_Click;
            }

            this.AudioDeviceAvailable = this._toolStripMenuItems.Count != 0;
        }

        /// <summary>
        /// Three outcomes. A present saved device gets its stored volume and mute state. A missing
        /// saved device with a name gets a bold placeholder with defaults. Otherwise the first
        /// item, if any, gets defaults, and the result is null when the list is empty.
        /// </summary>
        private ToolStripMenuItem UpdateUiValuesForPreviousSelectedDevice(AudioDevice? previousSelectedAudioDevice)
        {
            var audioDeviceItemForCurrentVideoDevice = this.GetToolStripMenuItem(previousSelectedAudioDevice);
            if (audioDeviceItemForCurrentVideoDevice != null)
            {
                this.SetToolTipAndSelectedAudioDeviceText(audioDeviceItemForCurrentVideoDevice.Text);
                audioDeviceItemForCurrentVideoDevice.CheckState = CheckState.Indeterminate;
                if (previousSelectedAudioDevice.HasValue)
                {
                    // The slider is inverted: a saved volume of 75 gives |75 - 100| = 25 on the
                    // slider.
                    this.clrTrackBar.Value = Math.Abs(previousSelectedAudioDevice.Value.Volume - 100);
                    this._audioCaptureEnabled = !previousSelectedAudioDevice.Value.Mute;
                }

                // Refreshes the mute icon and tooltip for the restored mute state.
                this.UpdateAudioCapturingStatus();
            }
            else
            {
                if (previousSelectedAudioDevice.HasValue)
                {
                    var audioDevice = previousSelectedAudioDevice.Value;
                    if (!string.IsNullOrEmpty(audioDevice.AudioDeviceDisplayName))
                    {
                        // The placeholder carries the saved path as its Tag. A later DeviceAdded
                        // or Active event for that path can then find it and drop the suffix.
                        audioDeviceItemForCurrentVideoDevice = new ToolStripMenuItem(audioDevice.AudioDeviceDisplayName + _notAvailableString)
                        {
                            Tag = previousSelectedAudioDevice.Value.DevicePath
                        };
                        using (var font = new Font(audioDeviceItemForCurrentVideoDevice.Font, FontStyle.Bold))
                        {
                            // The temporary bold font is disposed by the using block, so the item
                            // is given a clone that outlives it.
                            audioDeviceItemForCurrentVideoDevice.Font = (Font)font.Clone();
                        }

                        this._toolStripMenuItems.Add(audioDeviceItemForCurrentVideoDevice);
                        this.tstripMicrophoneList.DropDownItems.Add(audioDeviceItemForCurrentVideoDevice);
                        audioDeviceItemForCurrentVideoDevice.Click += this.stripMenuItem_Click;
                        this.SetToolTipAndSelectedAudioDeviceText(audioDeviceItemForCurrentVideoDevice.Text);
                        this.SetDefaultValues(audioDeviceItemForCurrentVideoDevice);
                        return audioDeviceItemForCurrentVideoDevice;
                    }
                }

                // Reached when there is no saved device, or it has no display name. The first item
                // is selected with default values.
                if (this._toolStripMenuItems.Count != 0)
                {
                    audioDeviceItemForCurrentVideoDevice = this._toolStripMenuItems.First();
                    this.SetToolTipAndSelectedAudioDeviceText(audioDeviceItemForCurrentVideoDevice.Text);
                    this.SetDefaultValues(audioDeviceItemForCurrentVideoDevice);
                }
            }

            return audioDeviceItemForCurrentVideoDevice;
        }

        private ToolStripMenuItem UpdateUiValuesForFirstTime(string videoDeviceMoniker)
        {
            // Maps the webcam moniker to its built-in microphone. The AudioDevice built from the
            // result is used only for its path, to find the matching item, so its volume and mute
            // values do not matter.
            var mappingResult = AudioVideoMapper.FindAudioDeviceFor(videoDeviceMoniker);
            var builtInMicDetails = mappingResult.deviceFound
                ? new AudioDevice(WaveIn.GetCapabilities(Convert.ToInt32(mappingResult.deviceId)).ProductName, mappingResult.devicePath, 0, false)
                : (AudioDevice?)null;
            var audioDeviceItemForCurrentVideoDevice = this.GetToolStripMenuItem(builtInMicDetails);
            if (audioDeviceItemForCurrentVideoDevice != null)
            {
                this.SetToolTipAndSelectedAudioDeviceText(audioDeviceItemForCurrentVideoDevice.Text);
                this.SetDefaultValues(audioDeviceItemForCurrentVideoDevice);
            }
            else if (this._toolStripMenuItems.Count != 0)
            {
                audioDeviceItemForCurrentVideoDevice = this._toolStripMenuItems.First();
                this.SetToolTipAndSelectedAudioDeviceText(audioDeviceItemForCurrentVideoDevice.Text);
                this.SetDefaultValues(audioDeviceItemForCurrentVideoDevice);
            }

            return audioDeviceItemForCurrentVideoDevice;
        }

        private void ClearAudioDeviceList()
        {
            // Every drop-down item is unhooked before Clear, so no stale handler stays attached to
            // a removed item.
            if (this.tstripMicrophoneList.DropDownItems.Count > 0)
            {
                foreach (ToolStripMenuItem toolStripMenuItem in this.tstripMicrophoneList.DropDownItems)
                {
                    toolStripMenuItem.Click -= this.stripMenuItem_Click;
                }

                this.tstripMicrophoneList.DropDownItems.Clear();
            }
        }

        /// <summary>
        /// Matches on the Tag path alone, not the display name. A null device never matches, so the
        /// result is null.
        /// </summary>
        private ToolStripMenuItem GetToolStripMenuItem(AudioDevice? audioDevice)
        {
            return this._toolStripMenuItems.FirstOrDefault(
                toolStripMenuItem => audioDevice.HasValue &&
                toolStripMenuItem.Tag.ToString().Equals(audioDevice.Value.DevicePath));
        }

        private void SetToolTipAndSelectedAudioDeviceText(string toolTipText)
        {
            this.tstripMicrophoneList.ToolTipText = toolTipText;
            // The tooltip always keeps the full name; only the button text is shortened.
            this.tstripMicrophoneList.Text = GetTextWithEllipses(toolTipText);
        }

        private string GetTextWithEllipses(string text)
        {
            // Example: "USB Microphone Array" too wide for the button becomes "USB Microp…".
            if (TextRenderer.MeasureText(text, this.tstripMicrophoneList.Font).Width < this.tstripMicrophoneList.Width)
            {
                return text;
            }

            // When the text is too wide, the label shows at most the first 10 characters plus an
            // ellipsis, and the full text stays in the tooltip.
            return text.Substring(0, Math.Min(10, text.Length)) + "…";
        }

        /// <summary>
        /// The default slider value 25 corresponds to a volume of 75. Capture is switched on, and
        /// the icon is refreshed to match.
        /// </summary>
        private void SetDefaultValues(ToolStripMenuItem toolStripMenuItem)
        {
            toolStripMenuItem.CheckState = CheckState.Indeterminate;
            this.clrTrackBar.Value = 25;
            this._audioCaptureEnabled = true;
            this.UpdateAudioCapturingStatus();
        }

        private void EnableAudioService()
        {
            // The event is raised first so the host can start the service. The stopped check runs
            // again afterwards, and if the service is still stopped nothing else changes.
            RaiseEnableAudioServiceRequestedEvent(EventArgs.Empty);
            if (IsAudioServiceStopped())
            {
                return;
            }

            // The menu is rebuilt before the stored selection is replayed, because selection can
            // only find items that exist.
            this.UpdateAudioControlDropDown();
            this.UpdateAudioCapturingStatus();
            this.SelectAudioDevice(this._videoDeviceMoniker, this._previousSelectedAudioDevice);
        }

        private void UpdateAudioCapturingStatus()
        {
            // The icon follows the capture flag even when the service is stopped. Only the tooltip
            // then switches to the service-not-running message.
            this.tstripVolumeLevel.Image = (this._audioCaptureEnabled ? Properties.Resources.unmute : Properties.Resources.mute);
            if (IsAudioServiceStopped())
            {
                this.tstripVolumeLevel.ToolTipText = Properties.Resources.AudioServiceNotRunningToolTipMessage;
            }
            else
            {
                this.tstripVolumeLevel.ToolTipText = this._audioCaptureEnabled ?
                    Properties.Resources.UnMuteMessage :
                    Properties.Resources.MuteMessage;
            }
        }

        #endregion Private Methods

        #region ToolStripMenuItemHandling

        private void UncheckAllToolStripMenuItems()
        {
            // Walks the drop-down's items, which hold the same item objects as
            // _toolStripMenuItems, placeholders included.
            foreach (ToolStripMenuItem toolStripMenuItem in this.tstripMicrophoneList.DropDownItems)
            {
                toolStripMenuItem.CheckState = CheckState.Unchecked;
            }
        }

        #endregion ToolStripMenuItemHandling

        #region AudioDeviceMonitoring

        private void AddAudioDeviceMonitorEventHandlers()
        {
            AudioDeviceMonitor.Instance.DeviceAdded += this.AudioDeviceMonitor_DeviceAdded;
            AudioDeviceMonitor.Instance.DeviceRemoved += this.AudioDeviceMonitor_DeviceRemoved;
            AudioDeviceMonitor.Instance.DeviceStateChanged += this.AudioDeviceMonitor_DeviceStateChanged;
            AudioDeviceMonitor.Instance.DevicePropertyValueChanged += this.AudioDeviceMonitor_DevicePropertyValueChanged;
        }

        private void RemoveAudioDeviceMonitorEventHandlers()
        {
            AudioDeviceMonitor.Instance.DeviceAdded -= this.AudioDeviceMonitor_DeviceAdded;
            AudioDeviceMonitor.Instance.DeviceRemoved -= this.AudioDeviceMonitor_DeviceRemoved;
            AudioDeviceMonitor.Instance.DeviceStateChanged -= this.AudioDeviceMonitor_DeviceStateChanged;
            AudioDeviceMonitor.Instance.DevicePropertyValueChanged -= this.AudioDeviceMonitor_DevicePropertyValueChanged;
        }

        /// <summary>
        /// Updates one item for its device's new state. Only a change to the selected item also
        /// enables or disables the volume UI. States not listed in the switch leave the item
        /// unchanged.
        /// </summary>
        private void UpdateAudioDeviceStatus(CoreAudio.DeviceStates deviceNewState, ToolStripMenuItem itemToUpdate)
        {
            switch (deviceNewState)
            {
                case CoreAudio.DeviceStates.Active:
                    if (itemToUpdate.CheckState == CheckState.Indeterminate)
                    {
                        // Device monitor events can arrive off the UI thread, so control and item
                        // updates are marshalled to it once the control handle exists.
                        this.RunOnUiThread(() =>
                        {
                            this.EnableAudioControl();
                            UpdateAvailableAudioDeviceItemText(itemToUpdate);
                        });

                        // Capture restart is requested only when the selected device comes back.
                        // It is raised directly on the event's thread, not through RunOnUiThread, so
                        // the item may still carry the suffix: the name is passed without it.
                        this.RaiseAudioCaptureRequestedEvent(itemToUpdate.Text.Replace(_notAvailableString, string.Empty), itemToUpdate.Tag.ToString());
                    }
                    else
                    {
                        this.RunOnUiThread(() =>
                        {
                            UpdateAvailableAudioDeviceItemText(itemToUpdate);
                        });
                    }

                    break;
                case CoreAudio.DeviceStates.Disabled:
                case CoreAudio.DeviceStates.NotPresent:
                case CoreAudio.DeviceStates.UnPlugged:
                    if (itemToUpdate.CheckState == CheckState.Indeterminate)
                    {
                        this.RunOnUiThread(() =>
                        {
                            this.DisableAudioControl();
                            UpdateUnAvailableAudioDeviceItemText(itemToUpdate);
                        });
                    }
                    else
                    {
                        this.RunOnUiThread(() =>
                        {
                            UpdateUnAvailableAudioDeviceItemText(itemToUpdate);
                        });
                    }

                    break;
            }
        }

        /// <summary>
        /// Runs the update through BeginInvoke once the handle exists, so it executes later on the
        /// UI thread without blocking the caller.
        /// </summary>
        private void RunOnUiThread(MethodInvoker update)
        {
            // Before the control handle exists there is no message loop to marshal to, and
            // BeginInvoke would throw, so the update runs on the event's thread.
            if (this.IsHandleCreated)
            {
                this.BeginInvoke(update);
            }
            else
            {
                update();
            }
        }

        private static void UpdateAvailableAudioDeviceItemText(ToolStripMenuItem itemToUpdate)
        {
            // Removes the suffix, which may not be present, and restores the regular font.
            itemToUpdate.Text = itemToUpdate.Text.Replace(_notAvailableString, string.Empty);
            using (var font = new Font(itemToUpdate.Font, FontStyle.Regular))
            {
                itemToUpdate.Font = (Font)font.Clone();
            }
        }

        private static void UpdateUnAvailableAudioDeviceItemText(ToolStripMenuItem itemToUpdate)
        {
            // The suffix is appended only once, however many unavailable events the item gets.
            if (!itemToUpdate.Text.Contains(_notAvailableString))
            {
                // An item that is already marked keeps a single suffix, so the text does not grow
                // with repeated events.
                itemToUpdate.Text = itemToUpdate.Text + _notAvailableString;
            }

            using (var font = new Font(itemToUpdate.Font, FontStyle.Bold))
            {
                itemToUpdate.Font = (Font)font.Clone();
            }
        }

        private ToolStripMenuItem GetDeviceItemWhoseNameHasChanged(DeviceDetails deviceDetails)
        {
            // Selects the item with the same path whose text differs from the reported name. An
            // item showing the not-present suffix always differs, so a property event would
            // replace it with the bare name.
            return this._toolStripMenuItems.FirstOrDefault(item => deviceDetails.DevicePath.Equals(item.Tag) && !item.Text.Equals(deviceDetails.DeviceName));
        }

        private ToolStripMenuItem GetAudioDeviceItem(string audioDevicePath)
        {
            // Path comparison only. A device the menu does not contain returns null, and the
            // callers then ignore the event.
            return this._toolStripMenuItems.FirstOrDefault(item => audioDevicePath.Equals(item.Tag));
        }

        #endregion AudioDeviceMonitoring

        #region EventHandling

        private void stripMenuItem_Click(object sender, EventArgs e)
        {
            // Unchecks every item first so that only the clicked item becomes Indeterminate.
            this.UncheckAllToolStripMenuItems();
            var stripMenuItem = (ToolStripMenuItem)sender;
            // The current slider position is applied to the newly chosen device, so the level
            // carries over when switching microphones.
            this.SetVolume(stripMenuItem, 100 - this.clrTrackBar.Value);
            this.SetToolTipAndSelectedAudioDeviceText(stripMenuItem.Text);
            stripMenuItem.CheckState = CheckState.Indeterminate;
            // The name passed is the item text as shown, which may include the not-present suffix,
            // unlike the capture request raised when a device returns.
            RaiseAudioDeviceChangedEvent(new AudioDeviceChangedEventArgs(stripMenuItem.Text, stripMenuItem.Tag.ToString()));
        }

        private void tstripVolumeLevel_Click(object sender, EventArgs e)
        {
            if (IsAudioServiceStopped())
            {
                // With the service stopped, the mute button instead asks the host to start it, and
                // the capture flag is left unchanged.
                this.EnableAudioService();
            }
            else
            {
                // Flips capture, tells the host, then updates the icon and tooltip to match.
                this._audioCaptureEnabled = !this._audioCaptureEnabled;
                RaiseAudioCapturingStatusChangedEvent(new AudioCaptureStatusChangedEventArgs(this._audioCaptureEnabled));
                UpdateAudioCapturingStatus();
            }
        }

        private void clrTrackBar_MouseUp(object sender, MouseEventArgs e)
        {
            // Applied on release rather than on every movement of the thumb, so the mixer is
            // written once per drag.
            this.SetVolume(this.GetSelectedAudioDeviceItem(), 100 - this.clrTrackBar.Value);
        }

        private void clrTrackBar_KeyUp(object sender, KeyEventArgs e)
        {
            // The keyboard equivalent of the mouse release, for changes made with the arrow or
            // page keys.
            this.SetVolume(this.GetSelectedAudioDeviceItem(), 100 - this.clrTrackBar.Value);
        }

        private void tstripSettings_Click(object sender, EventArgs e)
        {
            var dialog = new MicrophonePropertiesDialog();
            dialog.ShowMicrophonePropertiesDialog();
        }

        #region AudioDeviceMonitorEventHandlers
        private void AudioDeviceMonitor_DeviceStateChanged(object sender, DeviceStateChangedEventArgs e)
        {
            // State changes for devices that are not in the menu are ignored.
            var toolStripMenuItem = this.GetAudioDeviceItem(e.DeviceDetails.DevicePath);
            if (toolStripMenuItem != null)
            {
                this.UpdateAudioDeviceStatus(e.DwNewState, toolStripMenuItem);
            }
        }

        private void AudioDeviceMonitor_DeviceRemoved(object sender, DeviceRemovedEventArgs e)
        {
            var toolStripMenuItem = this.GetAudioDeviceItem(e.DeviceDetails.DevicePath);
            if (toolStripMenuItem != null)
            {
                // A removed device is treated like the NotPresent state, so the item keeps its
                // place and gets the suffix.
                this.UpdateAudioDeviceStatus(CoreAudio.DeviceStates.NotPresent, toolStripMenuItem);
            }
        }

        private void AudioDeviceMonitor_DeviceAdded(object sender, DeviceAddedEventArgs e)
        {
            var toolStripMenuItem = this.GetAudioDeviceItem(e.DeviceDetails.DevicePath);
            if (toolStripMenuItem != null)
            {
                // An added device that matches a placeholder or an item is treated as Active. If
                // that item is selected, a capture restart is requested.
                this.UpdateAudioDeviceStatus(CoreAudio.DeviceStates.Active, toolStripMenuItem);
            }
        }

        private void AudioDeviceMonitor_DevicePropertyValueChanged(object sender, DevicePropertyValueChangedEventArgs e)
        {
            var toolStripMenuItem = this.GetDeviceItemWhoseNameHasChanged(e.DeviceDetails);
            if (toolStripMenuItem != null)
            {
                this.RunOnUiThread(() =>
                {
                    // The rename runs on the UI thread. The button text and tooltip change only
                    // when the renamed item is the selected one.
                    toolStripMenuItem.Text = e.DeviceDetails.DeviceName;
                    if (toolStripMenuItem.CheckState == CheckState.Indeterminate)
                    {
                        this.SetToolTipAndSelectedAudioDeviceText(toolStripMenuItem.Text);
                    }
                });
            }
        }

        #endregion

        #endregion EventHandling

        #region Component Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>

        protected override void Dispose(bool disposing)
        {
            // Cleanup is skipped when components is null, so the monitor handlers are then never
            // removed.
            if (disposing && components != null)
            {
                this.components.Dispose();
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    // Unsubscribing from the singleton monitor stops it from calling into this
                    // control after disposal.
                    this.RemoveAudioDeviceMonitorEventHandlers();
                }
                this.ClearAudioDeviceList();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        private void InitializeComponent()
        {
            components = new Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AudioControl));
            tstripSettingsContainer = new System.Windows.Forms.ToolStrip();
            tstripSettings = new System.Windows.Forms.ToolStripButton();
            tstripMicrophoneVolume = new System.Windows.Forms.ToolStrip();
            tstripMicrophone = new System.Windows.Forms.ToolStrip();
            tstripMicrophoneList = new System.Windows.Forms.ToolStripDropDownButton();
            ttpVolumeLevel = new System.Windows.Forms.ToolTip(components);
            pbxWarningImage = new PictureBox();
            clrTrackBar = new DSColorSlider.ColorSlider();
            tstripVolumeLevel = new ToolStripButton();
            tstripSettingsContainer.SuspendLayout();
            tstripMicrophoneVolume.SuspendLayout();
            tstripMicrophone.SuspendLayout();
            ((ISupportInitialize)pbxWarningImage).BeginInit();
            SuspendLayout();
            // 
            // tstripSettingsContainer
            // 
            tstripSettingsContainer.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(tstripSettingsContainer, "tstripSettingsContainer");
            tstripSettingsContainer.ImageScalingSize = new System.Drawing.Size(25, 25);
            tstripSettingsContainer.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            tstripSettings});
            tstripSettingsContainer.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            tstripSettingsContainer.Name = "tstripSettingsContainer";
            tstripSettingsContainer.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            tstripSettingsContainer.TabStop = true;
            // 
            // tstripSettings
            // 
            tstripSettings.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            tstripSettings.Image = global::SellaNex.Properties.Resources.Settings_32;
            resources.ApplyResources(tstripSettings, "tstripSettings");
            tstripSettings.Name = "tstripSettings";
            tstripSettings.Padding = new System.Windows.Forms.Padding(4);
            tstripSettings.Click += tstripSettings_Click;
            // 
            // tstripMicrophoneVolume
            // 
            resources.ApplyResources(tstripMicrophoneVolume, "tstripMicrophoneVolume");
            tstripMicrophoneVolume.BackColor = System.Drawing.Color.Transparent;
            tstripMicrophoneVolume.ImageScalingSize = new System.Drawing.Size(25, 25);
            tstripMicrophoneVolume.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            tstripVolumeLevel});
            tstripMicrophoneVolume.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            tstripMicrophoneVolume.Name = "tstripMicrophoneVolume";
            tstripMicrophoneVolume.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            tstripMicrophoneVolume.TabStop = true;
            // 
            // tstripMicrophone
            // 
            tstripMicrophone.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(tstripMicrophone, "tstripMicrophone");
            tstripMicrophone.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            tstripMicrophoneList});
            tstripMicrophone.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            tstripMicrophone.Name = "tstripMicrophone";
            tstripMicrophone.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            tstripMicrophone.TabStop = true;
            // 
            // tstripMicrophoneList
            // 
            resources.ApplyResources(tstripMicrophoneList, "tstripMicrophoneList");
            tstripMicrophoneList.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            tstripMicrophoneList.Name = "tstripMicrophoneList";
            tstripMicrophoneList.Padding = new System.Windows.Forms.Padding(3);
            // 
            // ttpVolumeLevel
            // 
            ttpVolumeLevel.AutoPopDelay = 5000;
            ttpVolumeLevel.InitialDelay = 100;
            ttpVolumeLevel.ReshowDelay = 100;
            // 
            // pbxWarningImage
            // 
            resources.ApplyResources(pbxWarningImage, "pbxWarningImage");
            pbxWarningImage.Name = "pbxWarningImage";
            pbxWarningImage.TabStop = false;
            ttpVolumeLevel.SetToolTip(pbxWarningImage, resources.GetString("pbxWarningImage.ToolTip"));
            // 
            // clrTrackBar
            // 
            resources.ApplyResources(clrTrackBar, "clrTrackBar");
            clrTrackBar.BackColor = System.Drawing.Color.Transparent;
            clrTrackBar.BarInnerColor = System.Drawing.Color.LimeGreen;
            clrTrackBar.BorderRoundRectSize = new System.Drawing.Size(1, 1);
            clrTrackBar.ElapsedInnerColor = System.Drawing.SystemColors.Control;
            clrTrackBar.ElapsedOuterColor = System.Drawing.SystemColors.Control;
            clrTrackBar.LargeChange = 25u;
            clrTrackBar.Name = "clrTrackBar";
            clrTrackBar.SmallChange = 5u;
            clrTrackBar.ThumbOuterColor = System.Drawing.Color.DimGray;
            clrTrackBar.ThumbPenColor = System.Drawing.SystemColors.ControlLight;
            clrTrackBar.ThumbRoundRectSize = new System.Drawing.Size(5, 5);
            clrTrackBar.ThumbSize = 9;
            clrTrackBar.KeyUp += new System.Windows.Forms.KeyEventHandler(clrTrackBar_KeyUp);
            clrTrackBar.MouseUp += new System.Windows.Forms.MouseEventHandler(clrTrackBar_MouseUp);
            // 
            // tstripVolumeLevel
            // 
            tstripVolumeLevel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            tstripVolumeLevel.Image = global::SellaNex.Properties.Resources.unmute;
            resources.ApplyResources(tstripVolumeLevel, "tstripVolumeLevel");
            tstripVolumeLevel.Margin = new System.Windows.Forms.Padding(2);
            tstripVolumeLevel.Name = "tstripVolumeLevel";
            tstripVolumeLevel.Padding = new System.Windows.Forms.Padding(5);
            tstripVolumeLevel.Click += new System.EventHandler(tstripVolumeLevel_Click);
            // 
            // this
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.Color.Transparent;
            Controls.Add(pbxWarningImage);
            Controls.Add(clrTrackBar);
            Controls.Add(tstripSettingsContainer);
            Controls.Add(tstripMicrophoneVolume);
            Controls.Add(tstripMicrophone);
            Name = "AudioControl";
            tstripSettingsContainer.ResumeLayout(false);
            tstripSettingsContainer.PerformLayout();
            tstripMicrophoneVolume.ResumeLayout(false);
            tstripMicrophoneVolume.PerformLayout();
            tstripMicrophone.ResumeLayout(false);
            tstripMicrophone.PerformLayout();
            ((ISupportInitialize)pbxWarningImage).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion Component Designer generated code

        #region Events

        /// <summary>
        /// Raised when the selected device becomes active again, carrying its name and path so the
        /// host can restart capture.
        /// </summary>
        public event EventHandler<AudioCaptureRequestedEventArgs> AudioCaptureRequested;
        private void RaiseAudioCaptureRequestedEvent(string audioDeviceName, string audioDeviceInstance)
        {
            // With no subscribers the event is null, and nothing is raised.
            if (this.AudioCaptureRequested != null)
            {
                this.AudioCaptureRequested(this, new AudioCaptureRequestedEventArgs(audioDeviceName, audioDeviceInstance));
            }
        }

        private EventHandler<AudioDeviceChangedEventArgs> _audioDeviceChanged;
        public event EventHandler<AudioDeviceChangedEventArgs> AudioDeviceChanged
        {
            add
            {
                // Adds and removes are serialized with the raise method below on the same lock.
                lock (this._audioDeviceChangedLock)
                {
                    this._audioDeviceChanged += value;
                }
            }

            remove
            {
                lock (this._audioDeviceChangedLock)
                {
                    this._audioDeviceChanged -= value;
                }
            }
        }

        private void RaiseAudioDeviceChangedEvent(AudioDeviceChangedEventArgs eventArgs)
        {
            // The lock is held while the handlers run. A handler that subscribes or unsubscribes
            // on another thread therefore waits until raising finishes.
            lock (this._audioDeviceChangedLock)
            {
                if (this._audioDeviceChanged != null)
                {
                    this._audioDeviceChanged(this, eventArgs);
                }
            }
        }

        /// <summary>
        /// Backing delegate for AudioCapturingStatusChanged, guarded by its own lock.
        /// </summary>
        private EventHandler<AudioCaptureStatusChangedEventArgs> _audioCapturingStatusChanged;
        public event EventHandler<AudioCaptureStatusChangedEventArgs> AudioCapturingStatusChanged
        {
            add
            {
                lock (this._audioCapturingStatusChangedLock)
                {
                    this._audioCapturingStatusChanged += value;
                }
            }

            remove
            {
                lock (this._audioCapturingStatusChangedLock)
                {
                    this._audioCapturingStatusChanged -= value;
                }
            }
        }

        private void RaiseAudioCapturingStatusChangedEvent(AudioCaptureStatusChangedEventArgs eventArgs)
        {
            lock (this._audioCapturingStatusChangedLock)
            {
                if (this._audioCapturingStatusChanged != null)
                {
                    // Handlers receive the new capture flag, already flipped by the mute button.
                    this._audioCapturingStatusChanged(this, eventArgs);
                }
            }
        }

        /// <summary>
        /// Raised before each attempt to start the audio service. The control then checks the
        /// service again itself rather than relying on the handler's result.
        /// </summary>
        public event EventHandler EnableAudioServiceRequested;
        private void RaiseEnableAudioServiceRequestedEvent(EventArgs e)
        {
            if (this.EnableAudioServiceRequested != null)
            {
                this.EnableAudioServiceRequested(this, e);
            }
        }

        #endregion Events
    }
}
