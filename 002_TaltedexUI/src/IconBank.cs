/*
 * Loads every PNG in an icons folder once, turning each into a texture and a sprite keyed by its
 * file name without the extension, and serves the sprites by name. Load does nothing on later
 * calls until Release destroys all textures and sprites, empties both maps and clears the flag, so
 * the next Load reads the disk again. ResolveAssetDirectory picks the folder. Register decodes
 * each file and warns, never throws, on a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Taltedex.UI
{
    // Sprite icons shipped as PNGs in the icons folder, loaded at runtime into
    // mipmapped, trilinear-filtered, clamped RGBA32 textures.
    internal static class IconBank
    {
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        private static bool _loaded;

        internal static void Load()
        {
            if (_loaded)
            {
                return;
            }
            // The flag is set before the directory check, so a missing folder is not looked for
            // again until Release runs.
            _loaded = true;

            string directory = ResolveAssetDirectory("icons");
            if (!Directory.Exists(directory))
            {
                Warn("Icons directory not found: " + directory);
                return;
            }

            // Only top-level .png files are read, and the name without the extension becomes the
            // lookup key, so "close.png" is fetched as "close".
            string[] files = Directory.GetFiles(directory, "*.png");
            for (int i = 0; i < files.Length; i++)
            {
                Register(Path.GetFileNameWithoutExtension(files[i]), files[i]);
            }
        }

        internal static Sprite Get(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            Sprite sprite;
            // The default string comparer is ordinal, so lookups are case-sensitive, and unknown
            // names give null.
            return Sprites.TryGetValue(name, out sprite) ? sprite : null;
        }

        internal static bool Has(string name)
        {
            return !string.IsNullOrEmpty(name) && Sprites.ContainsKey(name);
        }

        // Call when the overlay goes away so a rebuilt overlay can load fresh
        // sprites.
        internal static void Release()
        {
            foreach (Sprite sprite in Sprites.Values)
            {
                if (sprite != null)
                {
                    UnityEngine.Object.Destroy(sprite);
                }
            }
            foreach (Texture2D texture in Textures.Values)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
            // The maps are cleared after the objects are destroyed, so Get and Has stop returning
            // destroyed sprites.
            Sprites.Clear();
            Textures.Clear();
            _loaded = false;
        }

        // Release bundle (loads as .../Taltedex-UI/...); falls back to a flat
        // sibling layout so a loose dev build still resolves.
        internal static string ResolveAssetDirectory(string childDirectory)
        {
            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // With a plugin folder P this tries P/Taltedex-UI/<child> first and otherwise returns
            // P/<child>, even when that folder does not exist either.
            string bundled = Path.Combine(Path.Combine(pluginDir ?? string.Empty, "Taltedex-UI"), childDirectory);
            if (Directory.Exists(bundled))
            {
                return bundled;
            }
            return Path.Combine(pluginDir ?? string.Empty, childDirectory);
        }

        private static void Register(string name, string path)
        {
            if (!File.Exists(path))
            {
                Warn("Icon not found: " + path);
                return;
            }
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's own
                // dimensions, and the true argument asks for mipmaps.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // An undecodable file is dropped without a warning and its texture is destroyed so
                // it does not linger.
                if (!texture.LoadImage(bytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    return;
                }
                texture.name = "taltedex-icon-" + name;
                texture.filterMode = FilterMode.Trilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                Rect rect = new Rect(0f, 0f, texture.width, texture.height);
                // Pixels-per-unit equals the width, so every sprite is one unit wide whatever its
                // resolution (a 64-pixel icon spans 1 unit), and the pivot is centred.
                Sprite sprite = Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), texture.width);
                sprite.name = texture.name;
                // Both maps are written only after a successful decode, so they always hold the
                // same keys.
                Textures[name] = texture;
                Sprites[name] = sprite;
            }
            catch (Exception ex)
            {
                Warn("Failed to load icon '" + name + "': " + ex.Message);
            }
        }

        private static void Warn(string message)
        {
            // Warnings raised before Plugin.Log exists are dropped.
            if (Plugin.Log != null)
            {
                Plugin.Log.LogWarning(message);
            }
        }
    }
}
