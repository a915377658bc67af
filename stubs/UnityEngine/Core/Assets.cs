// Stand-in for UnityEngine's AssetBundle, Resources and JsonUtility, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// An asset bundle in the stand-in's plain format: UTF-8 text, lines starting with '#' are
    /// comments, every other non-empty line is an asset name. A ".shader" asset loads as a blank
    /// Shader, an image (".png", ".jpg", ".tga", ".psd") as a blank Texture2D, both named after the
    /// file name without its extension.
    /// </summary>
    public partial class AssetBundle : Object
    {
        private readonly List<string> m_assetNames = new List<string>();
        private readonly Dictionary<string, Object> m_loaded = new Dictionary<string, Object>();

        private AssetBundle()
        {
        }

        /// <summary>The bundle read from the bytes, or null when there are none.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0)
                return null;
            AssetBundle bundle = new AssetBundle();
            string text = Encoding.UTF8.GetString(binary);
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length > 0 && !line.StartsWith("#"))
                    bundle.m_assetNames.Add(line);
            }
            return bundle;
        }

        /// <summary>The bundle read from the file, or null (with an error logged) when it can't be read.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            AssetBundle bundle = LoadFromMemory(File.ReadAllBytes(path));
            if (bundle != null)
                bundle.m_name = Path.GetFileName(path);
            return bundle;
        }

        public string[] GetAllAssetNames()
        {
            return m_assetNames.ToArray();
        }

        /// <summary>
        /// The asset whose name matches, with or without its extension, ignoring case, if it is a T;
        /// else null. Loading the same asset again gives the same object.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (string asset in m_assetNames)
            {
                string bare = Path.GetFileNameWithoutExtension(asset);
                if (!string.Equals(asset, name, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(bare, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!m_loaded.TryGetValue(asset, out Object loaded))
                {
                    loaded = Blank(asset);
                    if (loaded != null)
                    {
                        loaded.m_name = bare;
                        m_loaded[asset] = loaded;
                    }
                }
                if (loaded is T found)
                    return found;
            }
            return null;
        }

        private static Object Blank(string asset)
        {
            switch (Path.GetExtension(asset).ToLowerInvariant())
            {
                case ".shader":
                    return new Shader();
                case ".png":
                case ".jpg":
                case ".tga":
                case ".psd":
                    return new Texture2D();
                default:
                    return null;
            }
        }
    }

    /// <summary>The Resources folders; the stand-in game ships none, so nothing loads.</summary>
    public static partial class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            return null;
        }
    }

    /// <summary>JSON of public fields, handed on to Newtonsoft.Json.</summary>
    public static partial class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
