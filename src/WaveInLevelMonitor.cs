/*
 * Captures 16 kHz mono 16-bit audio from a waveIn device and publishes each 20 ms block's peak as
 * a 0–100 level, along with the raw bytes. Start opens the device with a function callback, queues
 * six prepared buffers and starts recording. The driver calls OnWaveInCallback as each buffer
 * fills; it copies and measures the block, raises AudioFrameCaptured, and requeues the buffer from
 * the thread pool. Dispose sets a stopping flag under a lock shared with that requeue work, stops
 * and resets the device, and waits until no callback is running. It then unprepares, closes and
 * frees the unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ObviTia
{
    internal sealed class WaveInLevelMonitor : IDisposable
    {
        private const uint CallbackFunction = 0x00030000;
        private const uint WaveInputData = 0x3C0;
        private const uint WaveFormatPcm = 1;
        private const uint NoError = 0;
        private const int SampleRate = 16000;
        private const int BufferSize = 640; // 20 ms of 16kHz mono 16-bit PCM
        /// <summary>
        /// Six 20 ms buffers give 120 ms of queued capture room if requeueing falls behind.
        /// </summary>
        private const int BufferCount = 6;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void WaveInCallback(IntPtr waveIn, uint message, IntPtr instance, IntPtr parameter1, IntPtr parameter2);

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

        [DllImport("winmm.dll", EntryPoint = "waveInOpen")]
        private static extern uint WaveInOpen(out IntPtr waveIn, UIntPtr deviceId, ref WaveFormat format,
            WaveInCallback callback, IntPtr instance, uint flags);

        [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")]
        private static extern uint WaveInPrepareHeader(IntPtr waveIn, IntPtr header, uint headerSize);

        [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
        private static extern uint WaveInAddBuffer(IntPtr waveIn, IntPtr header, uint headerSize);

        [DllImport("winmm.dll", EntryPoint = "waveInStart")]
        private static extern uint WaveInStart(IntPtr waveIn);

        [DllImport("winmm.dll", EntryPoint = "waveInStop")]
        private static extern uint WaveInStop(IntPtr waveIn);

        [DllImport("winmm.dll", EntryPoint = "waveInReset")]
        private static extern uint WaveInReset(IntPtr waveIn);

        [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
        private static extern uint WaveInUnprepareHeader(IntPtr waveIn, IntPtr header, uint headerSize);

        [DllImport("winmm.dll", EntryPoint = "waveInClose")]
        private static extern uint WaveInClose(IntPtr waveIn);

        private sealed class CaptureBuffer
        {
            public IntPtr Header;
            public IntPtr Data;
            public bool Prepared;
        }

        private readonly uint m_DeviceId;
        /// <summary>
        /// The delegate lives in a field for as long as the monitor. The native side holds only a
        /// function pointer, and a collected delegate would leave the driver calling into freed
        /// code.
        /// </summary>
        private readonly WaveInCallback m_Callback;
        private readonly System.Collections.Generic.List<CaptureBuffer> m_Buffers =
            new System.Collections.Generic.List<CaptureBuffer>();
        /// <summary>
        /// Serialises Dispose's flag and handle swap with buffer requeues on pool threads, so no
        /// buffer is handed back once Dispose has taken the lock.
        /// </summary>
        private readonly object m_StateSync = new object();
        /// <summary>
        /// Reset when the active callback count rises from zero and set when it falls back to zero,
        /// so Dispose can wait for the driver's thread to leave the callback.
        /// </summary>
        private readonly ManualResetEvent m_CallbacksIdle = new ManualResetEvent(true);
        private IntPtr m_WaveIn;
        private volatile bool m_Stopping;
        private bool m_Disposed;
        private int m_ActiveCallbacks;
        /// <summary>
        /// Holds the last measured peak, 0–100. It is written on the callback thread and read
        /// elsewhere, always through Interlocked.
        /// </summary>
        private int m_Level;

        /// <summary>
        /// CompareExchange with equal values amounts to an atomic read.
        /// </summary>
        public int Level { get { return Interlocked.CompareExchange(ref m_Level, 0, 0); } }
        /// <summary>
        /// Raised on the driver's callback thread with a fresh array for each block. Handler
        /// exceptions are swallowed.
        /// </summary>
        public event Action<byte[]> AudioFrameCaptured;

        public WaveInLevelMonitor(uint deviceId)
        {
            m_DeviceId = deviceId;
            m_Callback = OnWaveInCallback;
        }

        /// <summary>
        /// uint.MaxValue is widened to the all-ones value of the native pointer width, so on 64-bit
        /// it becomes ulong.MaxValue. Every other id passes through unchanged.
        /// </summary>
        private static UIntPtr GetWaveDeviceId(uint deviceId)
        {
            if (deviceId != uint.MaxValue)
                return new UIntPtr(deviceId);

            if (UIntPtr.Size == 8)
                return new UIntPtr(ulong.MaxValue);

            return new UIntPtr(uint.MaxValue);
        }

        public void Start()
        {
            // BlockAlign 2 is one channel times 2 bytes, and AverageBytesPerSecond is 16000 × 2 =
            // 32000.
            WaveFormat format = new WaveFormat
            {
                FormatTag = (ushort)WaveFormatPcm,
                Channels = 1,
                SamplesPerSecond = SampleRate,
                AverageBytesPerSecond = SampleRate * 2,
                BlockAlign = 2,
                BitsPerSample = 16,
                ExtraSize = 0
            };

            // A failure here throws before any buffer is allocated.
            ThrowIfError(WaveInOpen(out m_WaveIn, GetWaveDeviceId(m_DeviceId), ref format,
                m_Callback, IntPtr.Zero, CallbackFunction), "Could not open the selected microphone");

            uint headerSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
            // Each buffer's header and data sit in unmanaged memory, so their addresses stay fixed
            // while the driver holds them. Prepared is set right after a successful prepare, so
            // Dispose unprepares only those buffers. If a step throws partway, the buffers
            // allocated so far stay in m_Buffers for Dispose to free.
            for (int i = 0; i < BufferCount; i++)
            {
                CaptureBuffer buffer = new CaptureBuffer
                {
                    Header = Marshal.AllocHGlobal((int)headerSize),
                    Data = Marshal.AllocHGlobal(BufferSize)
                };
                m_Buffers.Add(buffer);
                Marshal.StructureToPtr(new WaveHeader
                {
                    Data = buffer.Data,
                    BufferLength = BufferSize,
                    BytesRecorded = 0,
                    User = UIntPtr.Zero,
                    Flags = 0,
                    Loops = 0,
                    Next = IntPtr.Zero,
                    Reserved = UIntPtr.Zero
                }, buffer.Header, false);
                ThrowIfError(WaveInPrepareHeader(m_WaveIn, buffer.Header, headerSize),
                    "Could not prepare microphone buffer");
                buffer.Prepared = true;
                ThrowIfError(WaveInAddBuffer(m_WaveIn, buffer.Header, headerSize),
                    "Could not queue microphone buffer");
            }

            ThrowIfError(WaveInStart(m_WaveIn), "Could not start microphone level monitoring");
        }

        private void OnWaveInCallback(IntPtr waveIn, uint message, IntPtr instance, IntPtr parameter1, IntPtr parameter2)
        {
            // Only input-data messages carrying a header pointer are handled, and they return
            // before the active count changes.
            if (message != WaveInputData || parameter1 == IntPtr.Zero)
                return;

            // The count rises before any header is read. Dispose waits for it to reach zero before
            // unpreparing and freeing buffers.
            if (Interlocked.Increment(ref m_ActiveCallbacks) == 1)
                m_CallbacksIdle.Reset();

            try
            {
                if (m_Stopping)
                    return;
                WaveHeader header = (WaveHeader)Marshal.PtrToStructure(parameter1, typeof(WaveHeader));
                // Guards against a zero or oversize byte count, so Marshal.Copy stays within the
                // buffer.
                if (header.BytesRecorded > 0 && header.BytesRecorded <= header.BufferLength)
                {
                    byte[] audio = new byte[(int)header.BytesRecorded];
                    Marshal.Copy(header.Data, audio, 0, audio.Length);
                    Interlocked.Exchange(ref m_Level, MeasureLevel(audio));
                    Action<byte[]> handler = AudioFrameCaptured;
                    if (handler != null)
                    {
                        try { handler(audio); } catch { /* keep microphone feed alive */ }
                    }
                }

                // The driver's thread may not call waveIn functions, so the buffer is requeued
                // from the thread pool. Do not requeue the buffer once stopping has begun, so that
                // closing the device cannot race a buffer handed back to Windows.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    lock (m_StateSync)
                    {
                        if (m_Stopping)
                            return;
                        // header is the local copy read above. BytesRecorded is cleared and the
                        // copy written back to unmanaged memory before the buffer is queued again.
                        header.BytesRecorded = 0;
                        Marshal.StructureToPtr(header, parameter1, false);
                        WaveInAddBuffer(waveIn, parameter1, (uint)Marshal.SizeOf(typeof(WaveHeader)));
                    }
                });
            }
            catch
            {
                // Any failure while reading or measuring drops the published level to zero.
                Interlocked.Exchange(ref m_Level, 0);
            }
            finally
            {
                if (Interlocked.Decrement(ref m_ActiveCallbacks) == 0)
                    m_CallbacksIdle.Set();
            }
        }

        /// <summary>
        /// Reads little-endian signed 16-bit samples and scales the largest magnitude to 0–100.
        /// Examples: a peak of 16384 gives 16384 × 100 / 32768 = 50, and -32768 gives 100. An odd
        /// trailing byte is ignored.
        /// </summary>
        private static int MeasureLevel(byte[] samples)
        {
            int peak = 0;
            for (int i = 0; i + 1 < samples.Length; i += 2)
            {
                short sample = (short)(samples[i] | (samples[i + 1] << 8));
                peak = Math.Max(peak, Math.Abs((int)sample));
            }

            return peak * 100 / 32768;
        }

        private static void ThrowIfError(uint result, string message)
        {
            // Every waveIn call in Start goes through here, so a nonzero result becomes an
            // InvalidOperationException carrying the code.
            if (result != NoError)
                throw new InvalidOperationException(message + " (waveIn error " + result + ").");
        }

        public void Dispose()
        {
            IntPtr waveIn;
            lock (m_StateSync)
            {
                // A second call returns at once. Memory is freed even when Start never opened a
                // device.
                if (m_Disposed)
                    return;
                m_Disposed = true;
                m_Stopping = true;
                waveIn = m_WaveIn;
                m_WaveIn = IntPtr.Zero;
            }

            if (waveIn != IntPtr.Zero)
            {
                // Stop and reset hand queued buffers back through the callback. m_Stopping,
                // already set, keeps those from being requeued.
                WaveInStop(waveIn);
                WaveInReset(waveIn);
                // The count is rechecked after every wake, because a later callback can reset the
                // event again.
                while (Interlocked.CompareExchange(ref m_ActiveCallbacks, 0, 0) != 0)
                    m_CallbacksIdle.WaitOne();

                uint headerSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
                foreach (CaptureBuffer buffer in m_Buffers)
                {
                    if (buffer.Prepared)
                        WaveInUnprepareHeader(waveIn, buffer.Header, headerSize);
                }
                WaveInClose(waveIn);
            }

            foreach (CaptureBuffer buffer in m_Buffers)
            {
                if (buffer.Data != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer.Data);
                if (buffer.Header != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer.Header);
            }
            m_Buffers.Clear();
            // The event is disposed last, after no callback can be waiting to set it.
            m_CallbacksIdle.Dispose();
        }
    }
}
