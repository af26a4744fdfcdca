// Stand-in for the Windows audio devices (WASAPI) that NAudio.Wasapi reaches on Windows.
// Devices are WAV files in the folder named by the environment variable SO2R_AUDIO_DEVICES:
// capture/*.wav are the input endpoints, render/*.wav the output endpoints. A device's ID is its
// file name and its FriendlyName the name without extension.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public enum AudioClientShareMode { Shared, Exclusive }

    public sealed class MMDevice : IDisposable
    {
        internal MMDevice(string path) => FilePath = path;

        internal string FilePath { get; }

        public string ID => Path.GetFileName(FilePath);

        public string FriendlyName => Path.GetFileNameWithoutExtension(FilePath);

        public void Dispose()
        {
        }
    }

    public sealed class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> _devices;

        internal MMDeviceCollection(List<MMDevice> devices) => _devices = devices;

        public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        public const string FolderVariable = "SO2R_AUDIO_DEVICES";

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        {
            var devices = new List<MMDevice>();
            // Every file counts as an active device, so a mask without Active gives an empty list
            // and every other state bit is ignored, whereas Windows also lists disabled, missing
            // or unplugged endpoints when their bits are in the mask.
            if ((dwStateMask & DeviceState.Active) == 0)
                return new MMDeviceCollection(devices);
            if (dataFlow != DataFlow.Render)
                devices.AddRange(List(DataFlow.Capture));
            if (dataFlow != DataFlow.Capture)
                devices.AddRange(List(DataFlow.Render));
            return new MMDeviceCollection(devices);
        }

        public MMDevice GetDevice(string id)
        {
            return EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active)
                .FirstOrDefault(d => string.Equals(d.ID, id, StringComparison.Ordinal))
                ?? throw new ArgumentException($"No audio endpoint with ID '{id}' in {FolderVariable}.", nameof(id));
        }

        private static IEnumerable<MMDevice> List(DataFlow flow)
        {
            string? root = Environment.GetEnvironmentVariable(FolderVariable);
            if (string.IsNullOrEmpty(root))
                return Enumerable.Empty<MMDevice>();
            string folder = Path.Combine(root, flow == DataFlow.Capture ? "capture" : "render");
            if (!Directory.Exists(folder))
                return Enumerable.Empty<MMDevice>();
            return Directory.GetFiles(folder, "*.wav")
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new MMDevice(f));
        }

        public void Dispose()
        {
        }
    }
}
