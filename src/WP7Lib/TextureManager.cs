namespace WP7Lib
{
    using System;
    using System.Collections.Generic;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    using WP7Lib.Drawing;
    using WP7Lib.Lib2D;
    using WP7Lib.Util;

    /// <summary>
    /// The texture manager class
    /// </summary>
    public class TextureManager : Singleton<TextureManager>
    {
        public List<TextureInfo> m_imageList;

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            get
            {
                return m_imageList.Count;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TextureManager"/> class.
        /// </summary>
        public TextureManager()
        {
            m_imageList = new List<TextureInfo>();
        }

        /// <summary>
        /// Gets or sets the <see cref="TextureInfo"/> with the specified index.
        /// </summary>
        /// <value>The TextureInfo.</value>
        public TextureInfo this[int index]
        {
            get
            {
                return m_imageList[index];
            }
            set
            {
                m_imageList[index] = value;
            }
        }

        /// <summary>
        /// Load the specified filepath.
        /// </summary>
        /// <param name='filepath'>
        /// Filepath.
        /// </param>
        public bool Load(string filepath)
        {
            return Load(filepath, false);
        }

        /// <summary>
        /// Load the specified filepath.
        /// </summary>
        /// <param name='filepath'>
        /// Filepath.
        /// </param>
        public bool Load(string filepath, bool isBBM)
        {
            TextureInfo info = GetInfo(filepath);

            // A hit here only adds a reference, so every successful Load of a loaded path needs
            // its own Unload.
            if (Contains(filepath))
            {
                info.ReferenceCount++;
                return true;
            }

            // On failure nothing is added or changed, and no reference is counted.
            Image img = Image.createImage(filepath, isBBM);

            if (img == null)
            {
                return false;
            }

            // An entry can exist with a null Image or Texture; it is reused so one path never gets
            // two entries.
            info = GetInfo(filepath);

            if (info == null)
            {
                info = new TextureInfo(filepath);
                m_imageList.Add(info);
            }

            info.Image = img;
            
            return true;
        }

        /// <summary>
        /// Unload the specified filepath.
        /// </summary>
        /// <param name='filepath'>
        /// Filepath.
        /// </param>
        public void Unload(string filepath)
        {
            Unload(filepath, false);
        }

        /// <summary>
        /// Unload the specified filepath.
        /// </summary>
        /// <param name='filepath'>
        /// Filepath.
        /// </param>
        public void Unload(string filepath, bool ignoreReferences)
        {
            for (int i = 0; i < m_imageList.Count; i++)
            {
                TextureInfo info = m_imageList[i];
                if (info.FilePath == filepath)
                {
                    info.ReferenceCount--;

                    // The entry stays while other references remain. ignoreReferences removes it
                    // whatever the count is.
                    if (info.ReferenceCount != 0 && !ignoreReferences)
                    {
                        break;
                    }

                    if (info.Image != null)
                    {
                        info.Image.Release();
                        info.Image = null;
                    }
                    
                    info.FilePath = null;
                    // Breaking straight after RemoveAt stops the loop from reading past the
                    // shifted index. Only the first entry matching the path is ever touched.
                    m_imageList.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Contains the specified filepath.
        /// </summary>
        /// <param name='filepath'>
        /// Filepath.
        /// </param>
        public bool Contains(string filepath)
        {
            foreach (TextureInfo info in m_imageList)
            {
                // An entry whose Image or Texture is null counts as not loaded, so Load will
                // create the image again.
                if (info.FilePath == filepath && info.Image != null && info.Image.Texture != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the texture info.
        /// </summary>
        /// <returns>The texture info.</returns>
        /// <param name='filepath'>
        /// Filepath.
        /// </param>
        public TextureInfo GetInfo(string filepath)
        {
            foreach (TextureInfo info in m_imageList)
            {
                if (info.FilePath == filepath)
                {
                    return info;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the texture2 d.
        /// </summary>
        /// <returns>The texture2 d.</returns>
        /// <param name='filepath'>
        /// Filepath.
        /// </param>
        public Texture2D GetTexture2D(string filepath)
        {
            TextureInfo textureInfo = GetInfo(filepath);

            // This returns null both for an unknown path and for an entry whose image has not
            // loaded.
            if (textureInfo == null || textureInfo.Image == null)
            {
                return null;
            }

            return textureInfo.Image.Texture;
        }

        public Image GetImage(string filepath)
        {
            TextureInfo textureInfo = GetInfo(filepath);

            if (textureInfo == null)
            {
                return null;
            }

            return textureInfo.Image;
        }

        public Image GetImage(string filepath, bool isBBM, bool loadIfNecessary)
        {
            // The result of Load is ignored, so a failed load returns null here unless an entry
            // already exists. Each call on a loaded path adds one reference.
            if (loadIfNecessary)
            {
                Load(filepath, isBBM);
            }

            return GetImage(filepath);
        }

        /// <summary>
        /// Gets the texture2 d.
        /// </summary>
        /// <returns>The texture2 d.</returns>
        /// <param name='index'>
        /// Index.
        /// </param>
        public Texture2D GetTexture2D(int index)
        {
            // This throws when the entry at index has a null Image; the path overload returns null
            // instead.
            return m_imageList[index].Image.Texture;
        }

        public Image GetImage(int index)
        {
            return m_imageList[index].Image;
        }
    }
}
