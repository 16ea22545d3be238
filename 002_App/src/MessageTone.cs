/*
 * Builds a two-second 16-bit mono WAV at 22050 Hz in memory. The tone switches between 880 Hz and
 * 660 Hz every quarter second, giving eight segments. The PCM samples are generated first, because
 * the RIFF and data chunk sizes depend on their length.
 */
using System;
using System.IO;
using System.Text;

internal static class MessageTone
{
    public static byte[] Create()
    {
        const int rate = 22050; int samples = rate * 2; var data = new byte[samples * 2];
        for (int i = 0; i < samples; i++)
        {
            // Each 0.25 s segment fades in and out over 1/40 s: with seg = 0.01 the fade is 0.4,
            // and from 0.025 s to 0.225 s it is 1. This avoids clicks where the frequency changes.
            double t = (double)i / rate, seg = t % 0.25, freq = t % 0.5 < 0.25 ? 880 : 660, fade = Math.Min(1, Math.Min(seg, 0.25 - seg) * 40);
            short v = (short)(Math.Sin(2 * Math.PI * freq * t) * 9000 * fade); data[2 * i] = (byte)v; data[2 * i + 1] = (byte)(v >> 8);
        }
        using (var m = new MemoryStream())
        using (var w = new BinaryWriter(m))
        {
            // The header fields are PCM format 1, one channel, the sample rate, a byte rate of
            // rate·2 and a block align of 2, because each mono sample takes two bytes.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
            w.Flush(); return m.ToArray();
        }
    }
}
