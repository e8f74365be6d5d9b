/*
 * Turns embedded raw PCM resources into mono AudioClips and caches each one by file name, so every
 * resource is read only once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo
{
    internal static class SoundLibrary
    {
        private const int SampleRate = 44100;

        private static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Embedded sounds are raw 16-bit mono PCM at 44.1 kHz with no header.
        /// </summary>
        internal static AudioClip Get(string file)
        {
            if (cache.TryGetValue(file, out AudioClip clip)) return clip;

            // Resource names are the assembly namespace prefix plus the file name; a missing one
            // is logged and not cached, so each later call logs again.
            string resource = "TaldaRo.Assets." + file;
            using System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (stream == null)
            {
                Plugin.Log.LogError($"Embedded sound '{resource}' is missing.");
                return null;
            }

            byte[] bytes = new byte[stream.Length];
            int read = 0;
            // Read may return fewer bytes than asked, so it loops until the buffer is full or the
            // stream ends.
            while (read < bytes.Length)
            {
                int chunk = stream.Read(bytes, read, bytes.Length - read);
                if (chunk <= 0) break;
                read += chunk;
            }

            // Two bytes per sample; an odd trailing byte is dropped.
            float[] samples = new float[read / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                // Little-endian; for example bytes 0x00, 0x80 give -32768, which becomes -1.0.
                short word = (short)(bytes[2 * i] | (bytes[2 * i + 1] << 8));
                samples[i] = word / 32768f;
            }

            clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(file), samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            // Keeps the cached clip from being freed by an unused-asset sweep while the cache
            // still refers to it.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            cache[file] = clip;
            return clip;
        }
    }
}
