/*
 * Loads a list of content file names through an XNA ContentManager and answers case-insensitive
 * lookups against it. The static constructor builds the shared Instance from the configured
 * manifest name when a config is present; otherwise Instance stays null and ExistsInDefault cannot
 * be used. The Create overloads differ only in where the list comes from: a ready list, the game's
 * own content manager, or a caller-supplied one.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace WP7Lib.Content
{
    public class Manifest
    {
        public static readonly Manifest Instance;
        public readonly List<string> Files;

        static Manifest()
        {
            if (WP7CGame.LibConfig == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(WP7CGame.LibConfig.Content_ManifestName))
            {
                Instance = Manifest.Create(WP7CGame.LibConfig.Content_ManifestName);
            }
        }

        internal Manifest(List<string> files)
        {
            this.Files = files;
        }

        public bool Exists(string fileName)
        {
            foreach (var file in this.Files)
            {
                // Ordinal ignore-case match, so "Sprites/Hero" matches "sprites/hero"; the scan is
                // linear over every entry.
                if (fileName.Equals(file, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
         }

        public static bool ExistsInDefault(string fileName)
        {
            return Manifest.Instance.Exists(fileName);
        }

        public static Manifest Create(List<string> files)
        {
            return new Manifest(files);
        }

        public static Manifest Create(string fileName)
        {
            return new Manifest(WP7CGame.Instance.Content.Load<List<string>>(fileName));
        }

        public static Manifest Create(ContentManager content, string fileName)
        {
            return new Manifest(content.Load<List<string>>(fileName));
        }
    }
}
