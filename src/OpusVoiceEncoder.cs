/*
 * Turns a stream of raw 16 kHz mono 16-bit little-endian PCM bytes into Opus packets, one per 20
 * ms frame. Encode appends incoming bytes to a leftover partial frame, cuts out every whole
 * 640-byte frame, encodes each one and keeps the remainder for the next call, so callers may pass
 * chunks of any size. Reset drops both the leftover bytes and the codec state, and Dispose
 * releases the encoder. All three methods work under the same lock, and after disposal Encode
 * returns an empty list.
 */
using System;
using System.Collections.Generic;
using Concentus;
using Concentus.Enums;

namespace ObviTia
{
    internal sealed class OpusVoiceEncoder : IDisposable
    {
        public const int SampleRate = 16000;
        /// <summary>
        /// 320 samples at 16000 Hz is 20 ms, and at two bytes per sample that gives the 640 bytes
        /// of PcmBytesPerFrame.
        /// </summary>
        public const int SamplesPerFrame = 320;
        public const int PcmBytesPerFrame = 640;
        public const int MaximumPacketBytes = 1275;

        private readonly object m_SyncRoot = new object();
        private readonly IOpusEncoder m_Encoder;
        /// <summary>
        /// Holds a partial frame between calls; m_PendingBytes is below 640 whenever Encode
        /// returns.
        /// </summary>
        private readonly byte[] m_PendingPcm = new byte[PcmBytesPerFrame];
        private int m_PendingBytes;
        private bool m_Disposed;

        public OpusVoiceEncoder()
        {
            m_Encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
            m_Encoder.Bitrate = 24000;
            m_Encoder.Complexity = 5;
        }

        public List<byte[]> Encode(byte[] pcm)
        {
            var packets = new List<byte[]>();
            if (pcm == null || pcm.Length == 0)
                return packets;

            lock (m_SyncRoot)
            {
                if (m_Disposed)
                    return packets;

                // Example: 100 leftover bytes plus a 1500-byte chunk give 1600 bytes, which yield
                // two frames (1280 bytes) and leave 320 bytes pending.
                var data = new byte[m_PendingBytes + pcm.Length];
                if (m_PendingBytes > 0)
                    Buffer.BlockCopy(m_PendingPcm, 0, data, 0, m_PendingBytes);

                Buffer.BlockCopy(pcm, 0, data, m_PendingBytes, pcm.Length);
                int offset = 0;
                while (data.Length - offset >= PcmBytesPerFrame)
                {
                    var frame = new short[SamplesPerFrame];
                    for (int s = 0; s < SamplesPerFrame; s++)
                    {
                        int b = offset + (s * 2);
                        // Combines two bytes into a little-endian signed sample; unchecked lets
                        // values above 32767 wrap to negatives.
                        frame[s] = unchecked((short)(data[b] | (data[b + 1] << 8)));
                    }

                    var encoded = new byte[MaximumPacketBytes];
                    int count = m_Encoder.Encode(frame, SamplesPerFrame,
                        encoded, encoded.Length);

                    // A zero-length result adds no packet, but the frame's bytes are still
                    // consumed.
                    if (count > 0)
                    {
                        var packet = new byte[count];
                        Buffer.BlockCopy(encoded, 0, packet, 0, count);
                        packets.Add(packet);
                    }

                    offset += PcmBytesPerFrame;
                }

                m_PendingBytes = data.Length - offset;
                if (m_PendingBytes > 0)
                    Buffer.BlockCopy(data, offset, m_PendingPcm, 0, m_PendingBytes);
            }

            return packets;
        }

        public void Reset()
        {
            lock (m_SyncRoot)
            {
                if (m_Disposed)
                    return;

                m_Encoder.ResetState();
                m_PendingBytes = 0;
            }
        }

        public void Dispose()
        {
            lock (m_SyncRoot)
            {
                if (m_Disposed)
                    return;

                m_Disposed = true;
                m_Encoder.Dispose();
            }
        }
    }
}
