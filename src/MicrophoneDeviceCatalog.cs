/*
 * Builds selection lists of winmm wave input and output devices. Each list begins with a "System
 * default" entry whose id, uint.MaxValue, equals the WaveMapper constant that IsSystemDefault
 * tests. Each lookup reads the device count, asks for every index's capabilities, and keeps only
 * devices whose call returns NoError and whose product name is non-blank, using the index as
 * DeviceId. If winmm or an entry point cannot be loaded, only the default entry is returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ObviTia
{
    /// <summary>
    /// ToString returns Name so that list controls can show the object directly.
    /// </summary>
    sealed class AudioInputDevice
    {
        private const uint WaveMapper = 0xFFFFFFFFU;

        public uint DeviceId { get; private set; }
        public string Name { get; private set; }
        public bool IsSystemDefault { get { return DeviceId == WaveMapper; } }

        public AudioInputDevice(uint deviceId, string name)
        {
            DeviceId = deviceId;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    sealed class AudioOutputDevice
    {
        private const uint WaveMapper = 0xFFFFFFFFU;

        public uint DeviceId { get; private set; }
        public string Name { get; private set; }
        public bool IsSystemDefault { get { return DeviceId == WaveMapper; } }

        public AudioOutputDevice(uint deviceId, string name)
        {
            DeviceId = deviceId;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    static class MicrophoneDeviceCatalog
    {
        private const uint NoError = 0;

        /// <summary>
        /// Sequential Unicode layout with the product name stored inline as a fixed 32-character
        /// field, matching what waveInGetDevCapsW fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveInCaps
        {
            public ushort ManufacturerId;
            public ushort ProductId;
            public uint DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ProductName;
            public uint Formats;
            public ushort Channels;
            public ushort Reserved;
            public uint Support;
        }

        [DllImport("winmm.dll", EntryPoint = "waveInGetNumDevs")]
        private static extern uint WaveInGetNumDevices();

        /// <summary>
        /// The struct's marshaled size is passed so that the call knows how much it may write.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "waveInGetDevCapsW")]
        private static extern uint WaveInGetDeviceCapabilities(IntPtr deviceId, ref WaveInCaps capabilities, uint capabilitiesSize);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveOutCaps
        {
            public ushort ManufacturerId;
            public ushort ProductId;
            public uint DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ProductName;
            public uint Formats;
            public ushort Channels;
            public ushort Reserved;
            public uint Support;
        }

        [DllImport("winmm.dll", EntryPoint = "waveOutGetNumDevs")]
        private static extern uint WaveOutGetNumDevices();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "waveOutGetDevCapsW")]
        private static extern uint WaveOutGetDeviceCapabilities(IntPtr deviceId, ref WaveOutCaps capabilities, uint capabilitiesSize);

        /// <summary>
        /// With three devices where the call fails for index 1, the list holds the default entry
        /// plus indexes 0 and 2, so ids need not be contiguous.
        /// </summary>
        public static List<AudioInputDevice> GetDevices()
        {
            List<AudioInputDevice> devices = new List<AudioInputDevice>();
            devices.Add(new AudioInputDevice(uint.MaxValue, "System default"));

            try
            {
                uint deviceCount = WaveInGetNumDevices();
                for (uint deviceId = 0; deviceId < deviceCount; deviceId++)
                {
                    WaveInCaps capabilities = new WaveInCaps();
                    uint size = (uint)Marshal.SizeOf(typeof(WaveInCaps));
                    // A failing or unnamed device is skipped without stopping the loop.
                    if (WaveInGetDeviceCapabilities(new IntPtr(deviceId), ref capabilities, size) == NoError &&
                        !String.IsNullOrWhiteSpace(capabilities.ProductName))
                    {
                        // Trimmed so that padding around the fixed-length name does not show in
                        // lists.
                        devices.Add(new AudioInputDevice(deviceId, capabilities.ProductName.Trim()));
                    }
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }

            return devices;
        }

        /// <summary>
        /// Same scan as GetDevices but over output devices, with its own default entry.
        /// </summary>
        public static List<AudioOutputDevice> GetOutputDevices()
        {
            List<AudioOutputDevice> devices = new List<AudioOutputDevice>();
            devices.Add(new AudioOutputDevice(uint.MaxValue, "System default"));
            try
            {
                uint count = WaveOutGetNumDevices();
                for (uint deviceId = 0; deviceId < count; deviceId++)
                {
                    WaveOutCaps capabilities = new WaveOutCaps();
                    uint size = (uint)Marshal.SizeOf(typeof(WaveOutCaps));
                    if (WaveOutGetDeviceCapabilities(new IntPtr(deviceId), ref capabilities, size) == NoError &&
                        !String.IsNullOrWhiteSpace(capabilities.ProductName))
                        devices.Add(new AudioOutputDevice(deviceId, capabilities.ProductName.Trim()));
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return devices;
        }
    }
}
