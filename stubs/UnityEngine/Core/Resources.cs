// Stand-in for Unity's Resources and TextAsset: ScriptableObjects from <app dir>/Resources/<path>.json, TextAssets from .txt/.json/.bytes, blank placeholder art (a Texture2D or Sprite the size of <path>.png); anything else is not shipped and loads as null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes ?? Array.Empty<byte>();
        }

        public string text => Encoding.UTF8.GetString(m_Bytes);

        public byte[] bytes => m_Bytes;

        public override string ToString() => text;
    }

    /// <summary>
    /// A ScriptableObject asset is a JSON file in JsonUtility's form; a field holding another asset
    /// (ScriptableObject, Sprite, Material, ...) is written as that asset's Resources path and loaded
    /// through Resources.Load of the field's type. A loaded asset is cached by path: loading it again
    /// gives the same object.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>(StringComparer.Ordinal);

        /// <summary>The Resources folder next to the running program (the build copies MellaLix/Resources there).</summary>
        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        internal static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrWhiteSpace(path) || systemTypeInstance == null)
            {
                return null;
            }

            string key = Normalize(path);
            if (s_Cache.TryGetValue(key, out Object cached))
            {
                if (Object.IsAlive(cached) && systemTypeInstance.IsInstanceOfType(cached))
                {
                    return cached;
                }

                if (!Object.IsAlive(cached))
                {
                    s_Cache.Remove(key);
                }
                else
                {
                    return null;
                }
            }

            string file = Path.Combine(Root, key.Replace('/', Path.DirectorySeparatorChar));
            if (typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance))
            {
                if (systemTypeInstance.IsAbstract || !File.Exists(file + ".json"))
                {
                    return null;
                }

                ScriptableObject so = ScriptableObject.CreateRaw(systemTypeInstance);
                so.name = Path.GetFileName(key);
                // Cached before its fields are read, so assets that refer to each other resolve to the same objects.
                s_Cache[key] = so;
                try
                {
                    JsonUtility.PopulateAsset(File.ReadAllText(file + ".json"), so);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                ScriptableObject.SendCreateMessages(so);
                return so;
            }

            if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
            {
                string[] extensions = { ".txt", ".json", ".bytes", ".csv", ".xml" };
                for (int i = 0; i < extensions.Length; i++)
                {
                    if (File.Exists(file + extensions[i]))
                    {
                        var asset = new TextAsset(File.ReadAllBytes(file + extensions[i])) { name = Path.GetFileName(key) };
                        s_Cache[key] = asset;
                        return asset;
                    }
                }
            }

            if ((systemTypeInstance == typeof(Texture2D) || systemTypeInstance == typeof(Sprite)) && File.Exists(file + ".png"))
            {
                // Placeholder art: only the size is read (PNG header), the pixels stay blank.
                byte[] png = File.ReadAllBytes(file + ".png");
                int w = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
                int h = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = Path.GetFileName(key) };
                Object asset = systemTypeInstance == typeof(Sprite)
                    ? Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f)
                    : tex;
                asset.name = Path.GetFileName(key);
                s_Cache[key] = asset;
                return asset;
            }

            return null;
        }

        /// <summary>Every asset of the type in the folder (and its subfolders), in path order.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var found = new List<T>();
            string dir = Path.Combine(Root, Normalize(path ?? string.Empty).Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir))
            {
                return found.ToArray();
            }

            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(Root, f).Replace(Path.DirectorySeparatorChar, '/');
                int dot = rel.LastIndexOf('.');
                names.Add(dot > rel.LastIndexOf('/') ? rel.Substring(0, dot) : rel);
            }

            foreach (string n in names)
            {
                if (Load(n, typeof(T)) is T t)
                {
                    found.Add(t);
                }
            }

            return found.ToArray();
        }

        /// <summary>Loads now; the request completes (and its completed handlers run) at the end of the frame.</summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var request = new ResourceRequest { m_Asset = Load(path, typeof(T)) };
            Engine.CompleteLater(request);
            return request;
        }

        /// <summary>Loaded assets stay cached (the game may still hold them); the operation completes at the end of the frame.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            Engine.CompleteLater(op);
            return op;
        }

        internal static void Reset()
        {
            s_Cache.Clear();
        }

        private static string Normalize(string path)
        {
            return path.Trim().Replace('\\', '/').Trim('/');
        }
    }
}
