using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Concentus.Structs;
using Xunit;

namespace ObviTia.Tests
{
    /// <summary>
    /// OpusVoiceEncoder, and PcmAudioPlayer through the winmm stand-in (what it plays is appended
    /// to WINMM_OUTPUT_FILE, in real time).
    /// </summary>
    [Collection(LauncherCollection.Name)]
    public sealed class OpusAudioTests
    {
        /// <summary>16-bit little-endian PCM of a sine wave, 16 kHz.</summary>
        internal static byte[] Tone(int bytes, int hertz)
        {
            // Amplitude 8000 stays well inside the short range, so the cast never wraps. Sample i
            // falls at i/16000 s, so 400 Hz repeats every 40 samples.
            byte[] pcm = new byte[bytes];
            for (int i = 0; i < bytes / 2; i++)
            {
                short sample = (short)(8000 * Math.Sin(2 * Math.PI * hertz * i / 16000.0));
                // Low byte first, then high byte: this is the little-endian order the encoder
                // reads.
                pcm[i * 2] = (byte)sample;
                pcm[i * 2 + 1] = (byte)(sample >> 8);
            }
            return pcm;
        }

        internal static List<byte[]> EncodeTone(int frames, int hertz = 400)
        {
            using (OpusVoiceEncoder encoder = new OpusVoiceEncoder())
                return encoder.Encode(Tone(frames * OpusVoiceEncoder.PcmBytesPerFrame, hertz));
        }

        private static short[] Decode(OpusDecoder decoder, byte[] packet)
        {
            // 1920 samples is 120 ms at 16 kHz mono, the longest Opus frame, so any packet fits.
            // Take trims the buffer to the count actually decoded.
            short[] samples = new short[1920];
            int count = decoder.Decode(packet, 0, packet.Length, samples, 0, samples.Length, false);
            return samples.Take(count).ToArray();
        }

        private static string OutputPath
        {
            get { return Environment.GetEnvironmentVariable("WINMM_OUTPUT_FILE"); }
        }

        internal static long OutputLength()
        {
            Assert.False(string.IsNullOrEmpty(OutputPath), "WINMM_OUTPUT_FILE must be set for the winmm stand-in");
            // A missing output file counts as 0 bytes, so a start taken before the first playback
            // still works.
            return File.Exists(OutputPath) ? new FileInfo(OutputPath).Length : 0;
        }

        /// <summary>Waits for exactly `bytes` more output (and no more) and returns them as samples.</summary>
        private static short[] WaitForOutput(long start, int bytes)
        {
            Assert.True(TestSupport.WaitUntil(() => OutputLength() >= start + bytes, 3000), "played audio reaches the output");
            // After the wanted length appears, the pause gives extra output time to arrive. The
            // exact-length check below then fails on anything played beyond it.
            Thread.Sleep(150);
            Assert.Equal(start + bytes, OutputLength());
            byte[] all = File.ReadAllBytes(OutputPath);
            short[] samples = new short[bytes / 2];
            Buffer.BlockCopy(all, (int)start, samples, 0, bytes);
            return samples;
        }

        private static byte[] Packet(uint session, int volume, byte[] opus)
        {
            // Wire layout: a 4-byte session in BitConverter order (little-endian on x86), one
            // volume byte, then the Opus payload. The header is 5 bytes.
            return BitConverter.GetBytes(session).Concat(new[] { (byte)volume }).Concat(opus).ToArray();
        }

        /// <summary>
        /// Input is cut into 20 ms frames; a tail shorter than a frame waits for the next call, in
        /// capture order, and Reset drops it. Chunked input encodes exactly as the same bytes at once.
        /// </summary>
        [Theory]
        [InlineData("1000 280", "1 1")]
        [InlineData("639 1 641", "0 1 1")]
        [InlineData("2000 0", "3 0")]
        [InlineData("1000 R 280", "1 0")]
        public void Encoder_CutsFramesAndKeepsTheTail(string chunks, string packetCounts)
        {
            // The data assumes a frame is 640 bytes (20 ms × 16000 Hz × 2 bytes). "1000 280" gives
            // 1 frame and leaves a 360-byte tail, and 360 + 280 makes the second. "2000 0" is 3
            // frames plus 80 bytes, and an empty chunk adds none. With "1000 R 280", Reset drops
            // the 360 bytes, so 280 alone is too short.
            byte[] tone = Tone(4000, 400);
            List<byte[]> packets = new List<byte[]>();
            List<int> counts = new List<int>();
            int offset = 0;
            using (OpusVoiceEncoder encoder = new OpusVoiceEncoder())
            {
                foreach (string chunk in chunks.Split(' '))
                {
                    if (chunk == "R")
                    {
                        encoder.Reset();
                        continue;
                    }
                    List<byte[]> result = encoder.Encode(tone.Skip(offset).Take(int.Parse(chunk)).ToArray());
                    offset += int.Parse(chunk);
                    counts.Add(result.Count);
                    packets.AddRange(result);
                }
            }
            Assert.Equal(packetCounts, string.Join(" ", counts));
            // A reset discards input, so only runs without one can equal a single encode of the
            // same bytes. Equality also relies on a fresh encoder giving identical packets for
            // identical input.
            if (!chunks.Contains("R"))
                Assert.Equal(EncodeWhole(tone.Take(offset).ToArray()), packets);
        }

        private static List<byte[]> EncodeWhole(byte[] pcm)
        {
            using (OpusVoiceEncoder encoder = new OpusVoiceEncoder())
                return encoder.Encode(pcm);
        }

        /// <summary>Samples are read little-endian: a 400 Hz tone decodes with 16 zero crossings per frame.</summary>
        [Fact]
        public void Encoder_KeepsTheSignal()
        {
            OpusDecoder decoder = new OpusDecoder(16000, 1);
            // One decoder carries state across all ten frames, as in playback. Only the last
            // frame, well past the stream start, is checked.
            short[] last = EncodeTone(10).Select(p => Decode(decoder, p)).Last();
            // 400 Hz over 20 ms is 8 periods, or 16 sign changes. The 14 to 18 range absorbs lossy
            // coding; byte-swapped input would not land in it.
            int crossings = Enumerable.Range(1, last.Length - 1).Count(i => (last[i - 1] < 0) != (last[i] < 0));
            Assert.InRange(crossings, 14, 18);
        }

        /// <summary>Incoming voice playback: decoded samples scaled by the volume byte, capped at 100.</summary>
        [Theory]
        [InlineData(50, 50)]
        [InlineData(250, 100)]
        public void Player_PlaysScaledByVolume(int volumeByte, int percent)
        {
            byte[] opus = EncodeTone(1)[0];
            // A fresh decoder matches the player's new decoder for the session. Integer division
            // truncates, and volume 250 is capped to 100%, leaving samples unchanged.
            short[] expected = Decode(new OpusDecoder(16000, 1), opus).Select(s => (short)(s * percent / 100)).ToArray();
            long start = OutputLength();
            using (PcmAudioPlayer player = new PcmAudioPlayer(uint.MaxValue))
            {
                player.Play(Packet(3, volumeByte, opus));
                Assert.Equal(expected, WaitForOutput(start, expected.Length * 2));
            }
        }

        /// <summary>Packets under 7 bytes, volume 0 and anything while muted are not played; unmuting plays again.</summary>
        [Theory]
        [InlineData("short")]
        [InlineData("silent")]
        [InlineData("muted")]
        public void Player_SkipsShortSilentAndMuted(string kind)
        {
            byte[] opus = EncodeTone(1)[0];
            long start = OutputLength();
            using (PcmAudioPlayer player = new PcmAudioPlayer(uint.MaxValue))
            {
                player.SetMuted(kind == "muted");
                // The short case is 5 header bytes plus 1 Opus byte, 6 in all, under the 7-byte
                // minimum.
                player.Play(kind == "short" ? Packet(3, 100, opus.Take(1).ToArray()) : Packet(3, kind == "silent" ? 0 : 100, opus));
                player.SetMuted(false);
                player.Play(Packet(4, 100, opus));
                // Only session 4's single frame may reach the output. WaitForOutput's exact-length
                // check fails if the skipped packet was also played.
                WaitForOutput(start, OpusVoiceEncoder.PcmBytesPerFrame);
            }
        }

        /// <summary>Interleaved speakers each keep their own decoder, so each stream decodes as if alone.</summary>
        [Fact]
        public void Player_DecodesEachSessionSeparately()
        {
            // Distinct tones make any mixing of the two streams' decoder state show up in the
            // samples.
            List<byte[]> low = EncodeTone(3, 300), high = EncodeTone(3, 1000);
            OpusDecoder lowDecoder = new OpusDecoder(16000, 1), highDecoder = new OpusDecoder(16000, 1);
            List<short> expected = new List<short>();
            long start = OutputLength();
            using (PcmAudioPlayer player = new PcmAudioPlayer(uint.MaxValue))
            {
                for (int i = 0; i < 3; i++)
                {
                    player.Play(Packet(1, 100, low[i]));
                    player.Play(Packet(2, 100, high[i]));
                    // Output is expected in play order, alternating low and high frames.
                    expected.AddRange(Decode(lowDecoder, low[i]));
                    expected.AddRange(Decode(highDecoder, high[i]));
                }
                Assert.Equal(expected.ToArray(), WaitForOutput(start, expected.Count * 2));
            }
        }
    }
}
