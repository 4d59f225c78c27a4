/*
 * Plays incoming voice packets through the Windows waveOut API. Play reads a session id and volume
 * from each packet, decodes the Opus payload with a decoder kept per session, scales the samples,
 * copies them into unmanaged memory and queues them on a device opened on first use. Each queued
 * buffer stays in m_Pending until the driver reports it done. The callback hands that report to
 * the thread pool, which unprepares and frees the buffer and sets m_Idle when none are left.
 * Muting and Dispose reset the device so queued buffers come back early, and Dispose waits on
 * m_Idle before closing it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Concentus.Structs;

namespace ObviTia
{
    internal sealed class PcmAudioPlayer : IDisposable
    {
        private const uint CallbackFunction = 0x00030000;
        private const uint WaveFormatPcm = 1;
        private const uint WaveOutputDone = 0x3BD;
        private const int SampleRate = 16000;
        private const ushort Channels = 1;
        /// <summary>
        /// 16000 * 120 / 1000 = 1920 samples, enough room for 120 ms of decoded audio at 16 kHz.
        /// </summary>
        private const int MaximumOpusSamples = SampleRate * 120 / 1000;
        /// <summary>
        /// Play drops new packets while eight buffers are still queued, which caps how much audio
        /// can wait for playback.
        /// </summary>
        private const int MaximumPendingPlaybackBuffers = 8;

        private readonly uint m_DeviceId;
        /// <summary>
        /// Keeps the delegate referenced for the object's lifetime, because the native device holds
        /// only a function pointer to it and a collected delegate could not be called back.
        /// </summary>
        private readonly WaveOutCallback m_Callback;
        private readonly object m_SyncRoot = new object();
        private readonly List<PlaybackBuffer> m_Pending = new List<PlaybackBuffer>();
        private readonly Dictionary<uint, OpusDecoder> m_Decoders = new Dictionary<uint, OpusDecoder>();
        private readonly ManualResetEvent m_Idle = new ManualResetEvent(true);

        private IntPtr m_WaveOut;
        private bool m_Muted;
        private bool m_Disposed;

        public PcmAudioPlayer(uint deviceId)
        {
            m_DeviceId = deviceId;
            m_Callback = OnWaveOutCallback;
        }

        public void Play(byte[] packet)
        {
            // Layout: bytes 0 to 3 are a little-endian session id, byte 4 is a volume percent, and
            // bytes 5 onward are Opus data; the length check requires at least two payload bytes.
            if (packet == null || packet.Length < 7)
                return;

            uint sessionId = (uint)(packet[0] | (packet[1] << 8) | (packet[2] << 16) | (packet[3] << 24));
            // Volumes above 100 are clamped, so a byte of 250 plays at full level; zero drops the
            // packet before any decoding.
            int volume = Math.Min(100, (int)packet[4]);
            if (volume == 0)
                return;

            byte[] pcm;
            int size;
            IntPtr waveOut;
            lock (m_SyncRoot)
            {
                if (m_Disposed || m_Muted)
                    return;

                // Checked before decoding, so a dropped packet does not advance its session's
                // decoder state.
                if (m_Pending.Count >= MaximumPendingPlaybackBuffers)
                    return;

                OpusDecoder decoder;
                // A decoder is created the first time a session id appears and is kept until
                // Dispose, so each stream decodes with its own state.
                if (!m_Decoders.TryGetValue(sessionId, out decoder))
                {
                    decoder = new OpusDecoder(SampleRate, 1);
                    m_Decoders.Add(sessionId, decoder);
                }

                var samples = new short[MaximumOpusSamples];
                int count = decoder.Decode(packet, 5, packet.Length - 5,
                    samples, 0, samples.Length, false);
                if (count <= 0)
                    return;

                size = count * 2;
                pcm = new byte[size];
                for (int i = 0; i < count; i++)
                {
                    // Scales by percent with integer division: 20000 at volume 50 gives 10000. The
                    // result is then written low byte first.
                    int sample = (samples[i] * volume) / 100;
                    pcm[i * 2] = unchecked((byte)(sample & 0xFF));
                    pcm[(i * 2) + 1] = unchecked((byte)((sample >> 8) & 0xFF));
                }

                // The device is opened here, inside the lock, so concurrent callers never open it
                // twice.
                if (m_WaveOut == IntPtr.Zero)
                    OpenDevice();
                waveOut = m_WaveOut;
            }

            // Allocation, copying and header preparation happen outside the lock; until the buffer
            // is handed over, the finally block owns it and frees it.
            uint headerSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
            var buffer = new PlaybackBuffer
            {
                Header = Marshal.AllocHGlobal((int)headerSize),
                Data = Marshal.AllocHGlobal(size)
            };

            try
            {
                Marshal.Copy(pcm, 0, buffer.Data, size);
                var header = new WaveHeader
                {
                    Data = buffer.Data,
                    BufferLength = (uint)size
                };
                Marshal.StructureToPtr(header, buffer.Header, false);

                ThrowIfError(WaveOutPrepareHeader(waveOut, buffer.Header, headerSize),
                    "Could not prepare audio output");
                buffer.Prepared = true;

                lock (m_SyncRoot)
                {
                    // Re-checked because disposal, muting or a device change may have happened
                    // while the lock was released; returning here leaves buffer set, so finally
                    // unprepares and frees it.
                    if (m_Disposed || m_Muted || m_WaveOut != waveOut)
                        return;
                    m_Pending.Add(buffer);
                    // Cleared before the write so Dispose cannot see the device as idle while this
                    // buffer is queued.
                    m_Idle.Reset();
                }

                uint writeResult = WaveOutWrite(waveOut, buffer.Header, headerSize);
                if (writeResult != 0)
                {
                    // A failed write leaves nothing queued for this buffer, so it is taken out of
                    // m_Pending here and freed by finally.
                    RemovePending(buffer);
                    ThrowIfError(writeResult, "Could not play microphone audio");
                }
                // Ownership passes to the done callback, so finally must not free it.
                buffer = null;
            }
            finally
            {
                if (buffer != null)
                    FreeBuffer(waveOut, buffer, headerSize);
            }
        }

        public void ResetDecoders()
        {
            lock (m_SyncRoot)
                foreach (var decoder in m_Decoders.Values)
                    decoder.ResetState();
        }

        public void SetMuted(bool muted)
        {
            IntPtr device = IntPtr.Zero;
            lock (m_SyncRoot)
            {
                if (m_Disposed || m_Muted == muted)
                    return;
                m_Muted = muted;

                // Muting captures the handle so waveOutReset can run after the lock is released;
                // unmuting resets every decoder so playback resumes without state left from before
                // the mute.
                if (muted)
                    device = m_WaveOut;
                else
                    foreach (var decoder in m_Decoders.Values)
                        decoder.ResetState();
            }

            // Resetting the device returns all queued buffers as done, and their release then runs
            // through the callback path.
            if (device != IntPtr.Zero)
                ThrowIfError(WaveOutReset(device), "Could not mute audio output");
        }

        private void OpenDevice()
        {
            var format = new WaveFormat
            {
                FormatTag = (ushort)WaveFormatPcm,
                Channels = Channels,
                SamplesPerSecond = SampleRate,
                AverageBytesPerSecond = SampleRate * Channels * 2,
                BlockAlign = Channels * 2,
                BitsPerSample = 16
            };

            // uint.MaxValue is widened to an all-ones value of pointer width so the same id works
            // in 32-bit and 64-bit processes; other ids pass through unchanged.
            var deviceId = m_DeviceId == uint.MaxValue
                ? (UIntPtr.Size == 8
                    ? new UIntPtr(ulong.MaxValue)
                    : new UIntPtr(uint.MaxValue))
                : new UIntPtr(m_DeviceId);
            ThrowIfError(WaveOutOpen(out m_WaveOut, deviceId, ref format, m_Callback,
                IntPtr.Zero, CallbackFunction), "Could not open the default audio output");
        }

        private void OnWaveOutCallback(IntPtr waveOut, uint message, IntPtr instance,
            IntPtr parameter1, IntPtr parameter2)
        {
            // Only done messages that carry a header pointer in parameter1 are handled; all other
            // messages are ignored.
            if (message != WaveOutputDone || parameter1 == IntPtr.Zero)
                return;

            // Unpreparing and freeing are moved off the driver's callback thread and onto a pool
            // thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                CompletePlaybackBuffer(waveOut, parameter1);
            });
        }

        private void CompletePlaybackBuffer(IntPtr waveOut, IntPtr header)
        {
            PlaybackBuffer completed = null;
            lock (m_SyncRoot)
            {
                for (int i = 0; i < m_Pending.Count; i++)
                {
                    if (m_Pending[i].Header == header)
                    {
                        completed = m_Pending[i];
                        break;
                    }
                }
            }

            if (completed == null)
                return;

            try
            {
                FreeBuffer(waveOut, completed,
                    (uint)Marshal.SizeOf(typeof(WaveHeader)));
            }
            finally
            {
                // Removal sits in finally so m_Idle is still set, and Dispose stops waiting, even
                // if freeing throws.
                lock (m_SyncRoot)
                {
                    m_Pending.Remove(completed);
                    if (m_Pending.Count == 0)
                        m_Idle.Set();
                }
            }
        }

        private void RemovePending(PlaybackBuffer buffer)
        {
            lock (m_SyncRoot)
            {
                m_Pending.Remove(buffer);
                if (m_Pending.Count == 0)
                    m_Idle.Set();
            }
        }

        private static void FreeBuffer(IntPtr waveOut, PlaybackBuffer buffer, uint headerSize)
        {
            // Unpreparing is skipped for buffers that were never prepared, as when preparation
            // itself failed.
            if (buffer.Prepared && waveOut != IntPtr.Zero)
                WaveOutUnprepareHeader(waveOut, buffer.Header, headerSize);
            if (buffer.Data != IntPtr.Zero)
                Marshal.FreeHGlobal(buffer.Data);
            if (buffer.Header != IntPtr.Zero)
                Marshal.FreeHGlobal(buffer.Header);
        }

        private static void ThrowIfError(uint result, string message)
        {
            // Any nonzero waveOut result counts as an error, and its code is kept in the message.
            if (result != 0)
                throw new InvalidOperationException(message + " (waveOut error " + result + ").");
        }

        public void Dispose()
        {
            IntPtr waveOut;
            lock (m_SyncRoot)
            {
                if (m_Disposed)
                    return;
                // Setting the flag first makes Play discard any packet it is still preparing.
                m_Disposed = true;
                waveOut = m_WaveOut;
            }

            if (waveOut != IntPtr.Zero)
            {
                // Reset returns queued buffers through the callback, and the device is closed once
                // they are freed or after at most five seconds.
                WaveOutReset(waveOut);
                m_Idle.WaitOne(5000);
                WaveOutClose(waveOut);
            }

            lock (m_SyncRoot)
            {
                foreach (var decoder in m_Decoders.Values)
                    decoder.Dispose();
                m_Decoders.Clear();
                m_WaveOut = IntPtr.Zero;
            }

            m_Idle.Dispose();
        }

        /// <summary>
        /// One queued buffer: unmanaged pointers to its wave header and PCM data, plus whether the
        /// header was prepared, which FreeBuffer needs to decide whether to unprepare it.
        /// </summary>
        private sealed class PlaybackBuffer
        {
            public IntPtr Header;
            public IntPtr Data;
            public bool Prepared;
        }

        /// <summary>
        /// The sequential layout mirrors the native PCM format block; ExtraSize stays zero because
        /// plain PCM carries no extra bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormat
        {
            public ushort FormatTag;
            public ushort Channels;
            public uint SamplesPerSecond;
            public uint AverageBytesPerSecond;
            public ushort BlockAlign;
            public ushort BitsPerSample;
            public ushort ExtraSize;
        }

        /// <summary>
        /// Mirrors the native wave header; pointer fields use IntPtr and UIntPtr so the size that
        /// Marshal.SizeOf reports fits both 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr Data;
            public uint BufferLength;
            public uint BytesRecorded;
            public UIntPtr User;
            public uint Flags;
            public uint Loops;
            public IntPtr Next;
            public UIntPtr Reserved;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void WaveOutCallback(IntPtr waveOut, uint message,
            IntPtr instance, IntPtr parameter1, IntPtr parameter2);

        [DllImport("winmm.dll", EntryPoint = "waveOutOpen")]
        private static extern uint WaveOutOpen(out IntPtr waveOut, UIntPtr deviceId,
            ref WaveFormat format, WaveOutCallback callback, IntPtr instance, uint flags);

        [DllImport("winmm.dll", EntryPoint = "waveOutPrepareHeader")]
        private static extern uint WaveOutPrepareHeader(IntPtr waveOut,
            IntPtr header, uint headerSize);

        [DllImport("winmm.dll", EntryPoint = "waveOutWrite")]
        private static extern uint WaveOutWrite(IntPtr waveOut,
            IntPtr header, uint headerSize);

        [DllImport("winmm.dll", EntryPoint = "waveOutUnprepareHeader")]
        private static extern uint WaveOutUnprepareHeader(IntPtr waveOut,
            IntPtr header, uint headerSize);

        [DllImport("winmm.dll", EntryPoint = "waveOutReset")]
        private static extern uint WaveOutReset(IntPtr waveOut);

        [DllImport("winmm.dll", EntryPoint = "waveOutClose")]
        private static extern uint WaveOutClose(IntPtr waveOut);
    }
}
