/*
 * Loads optional models and sounds once, on first use, from an asset bundle beside the plugin
 * assembly and from loose choir .wav files, and serves them by lower-case file name. Clip and
 * Spawn both start the one-time Load. After the bundle attempt, LoadVoiceFolder always runs, so a
 * .wav file replaces a bundle clip with the same name. Spawn clones a prefab, passes its materials
 * through Art.FromProxy and moves the whole hierarchy to layer 6. Wav turns a RIFF file into float
 * samples for an AudioClip, and lookups return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LanternPeddler
{
    internal static class Bundle
    {
        private static AssetBundle _bundle;
        /// <summary>
        /// Set before any work is done, so a missing or broken bundle is tried only once and is
        /// never retried.
        /// </summary>
        private static bool _tried;
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        private static void Load()
        {
            if (_tried) return;
            _tried = true;
            // The finally block also runs after the early returns inside this try, so the voice
            // folder loads even without a bundle.
            try
            {
                string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                string path = Path.Combine(dir, "lanternpeddler");
                if (!File.Exists(path)) { Plugin.Log.LogWarning("Asset bundle not found (" + path + "); using the built-in models and sounds."); return; }
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null) { Plugin.Log.LogWarning("Asset bundle failed to load; using the built-in models and sounds."); return; }
                foreach (string asset in _bundle.GetAllAssetNames())
                {
                    // Keys are file names without folder or extension, e.g.
                    // "x/LanternPeddler.prefab" becomes "lanternpeddler", the key SpawnPeddler
                    // asks for. A later asset with the same file name overwrites an earlier one.
                    string key = Path.GetFileNameWithoutExtension(asset).ToLowerInvariant();
                    if (asset.EndsWith(".prefab")) Prefabs[key] = _bundle.LoadAsset<GameObject>(asset);
                    else if (asset.EndsWith(".wav") || asset.EndsWith(".ogg")) Clips[key] = _bundle.LoadAsset<AudioClip>(asset);
                }
                Plugin.Log.LogInfo("Asset bundle loaded: " + Prefabs.Count + " models, " + Clips.Count + " sounds.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Asset bundle error: " + e.Message); }
            finally { LoadVoiceFolder(); }
        }

        private static void LoadVoiceFolder()
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

                List<string> wavs = new List<string>();
                string folder = Path.Combine(dir, "ChoirVoice");
                if (Directory.Exists(folder)) wavs.AddRange(Directory.GetFiles(folder, "*.wav"));
                // Loose choir*.wav files in the plugin folder are added only when the ChoirVoice
                // folder has no file of that name, ignoring case, so the folder copy wins.
                string[] flat = Directory.GetFiles(dir, "choir*.wav");
                for (int i = 0; i < flat.Length; i++)
                {
                    string p = flat[i];
                    if (!wavs.Exists((string x) => Path.GetFileName(x).Equals(Path.GetFileName(p), StringComparison.OrdinalIgnoreCase))) wavs.Add(p);
                }
                if (wavs.Count == 0) return;
                int loaded = 0;
                foreach (string path in wavs)
                {
                    string key = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                    AudioClip clip = null;
                    // Exceptions are swallowed here so that one bad file cannot stop the rest. A
                    // null result and an exception both lead to the warning.
                    try { clip = Wav.Load(path, key); } catch { }
                    if (clip == null) { Plugin.Log.LogWarning("ChoirVoice: couldn't read " + Path.GetFileName(path) + " (use 16-bit, 24-bit or float PCM .wav)."); continue; }
                    // This overwrites any bundle clip under the same key, which is how these files
                    // act as replacements.
                    Clips[key] = clip;
                    loaded++;
                }
                if (loaded > 0) Plugin.Log.LogInfo("ChoirVoice: using " + loaded + " replacement sound(s).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("ChoirVoice: " + e.Message); }
        }

        internal static AudioClip Clip(string name) { Load(); AudioClip clip; return Clips.TryGetValue(name, out clip) ? clip : null; }

        internal static GameObject Spawn(string name, Transform parent)
        {
            Load();
            GameObject template;
            // A null entry remains when LoadAsset failed for that prefab.
            if (!Prefabs.TryGetValue(name, out template) || template == null) return null;
            // The model is parented with local coordinates, and its pose is then reset to sit
            // exactly on the parent.
            GameObject model = UnityEngine.Object.Instantiate(template, parent, false);
            model.name = "Model";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = Art.FromProxy(mats[i]);
                r.sharedMaterials = mats;
            }
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 6;
            return model;
        }

        internal static GameObject SpawnPeddler(Transform parent) { return Spawn("lanternpeddler", parent); }

        internal static Material GlowMat(Transform model, string rendererName, out Color baseEmissive)
        {
            baseEmissive = Color.black;
            foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
                if (r.name == rendererName)
                {
                    // .material gives this renderer its own material instance, so changing its
                    // emission does not affect other objects. Only the first renderer with a
                    // matching name is used. With no match, the method returns null and
                    // baseEmissive stays black.
                    Material m = r.material;
                    baseEmissive = m.HasProperty("_EmissiveColor") ? m.GetColor("_EmissiveColor") : Color.black;
                    return m;
                }
            return null;
        }
    }

    internal static class Wav
    {
        internal static AudioClip Load(string path, string name)
        {
            byte[] b = File.ReadAllBytes(path);
            // 44 bytes is the size of a minimal PCM header.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
            // Starting at 12 skips the RIFF id, the size and the form type, which puts p on the
            // first chunk.
            int p = 12, format = 0, channels = 0, rate = 0, bits = 0, dataPos = -1, dataLen = 0;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ")
                {
                    format = BitConverter.ToInt16(b, p + 8);
                    channels = BitConverter.ToInt16(b, p + 10);
                    rate = BitConverter.ToInt32(b, p + 12);
                    bits = BitConverter.ToInt16(b, p + 22);
                    // The extensible tag 0xFFFE reads as -2 when taken as a signed short. Its real
                    // format code sits 24 bytes into the chunk body, which is p + 32.
                    if (format == -2 && size >= 40) format = BitConverter.ToInt16(b, p + 32);
                }
                else if (id == "data") { dataPos = p + 8; dataLen = Math.Min(size, b.Length - dataPos); break; }
                // Chunks are padded to even sizes, so a chunk of size 15 advances p by 8 + 15 + 1
                // = 24.
                p += 8 + size + (size & 1);
            }
            // Only integer PCM (1) and IEEE float (3) are decoded.
            if (dataPos < 0 || channels <= 0 || rate <= 0 || (format != 1 && format != 3)) return null;
            int bytesPerSample = bits / 8;
            // samples counts frames per channel. For example, 4000 bytes of 16-bit stereo gives
            // 4000 / (2 * 2) = 1000 frames and 2000 interleaved floats.
            int samples = dataLen / (bytesPerSample * channels);
            if (samples <= 0) return null;
            float[] data = new float[samples * channels];
            for (int i = 0; i < data.Length; i++)
            {
                int o = dataPos + i * bytesPerSample;
                if (format == 3 && bits == 32) data[i] = BitConverter.ToSingle(b, o);
                else if (bits == 16) data[i] = BitConverter.ToInt16(b, o) / 32768f;
                else if (bits == 24) data[i] = (b[o] | (b[o + 1] << 8) | ((sbyte)b[o + 2] << 16)) / 8388608f;
                else if (bits == 32) data[i] = BitConverter.ToInt32(b, o) / 2147483648f;
                else if (bits == 8) data[i] = (b[o] - 128) / 128f;
            }
            // The final false creates a fully loaded clip rather than a streamed one, so SetData
            // can fill all frames at once.
            AudioClip clip = AudioClip.Create("ChoirVoice_" + name, samples, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
