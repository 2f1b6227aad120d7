/*
 * Opens a file for reading, either from the title's packaged content or from the application's
 * isolated user store, and hands the stream to the inherited caching setup. Every constructor and
 * static Open overload ends in OpenResource or OpenUserFile. Open also returns null when neither a
 * cache nor a stream ended up open. The isolated store handle stays in a field while a user file
 * is open, and Release disposes it together with the inherited stream and cache.
 */
namespace WP7Lib.IO {
    using System.IO;
    using System;
    using System.IO.IsolatedStorage;
    using Microsoft.Xna.Framework;

	public class CReadFile : CStreamReader {
        private IsolatedStorageFile m_storage;
        
        public CReadFile() : this(null, CStreamReader.FULL_CACHE, 0) { }
		public CReadFile(string fileName) : this(fileName, CStreamReader.FULL_CACHE, 0) { }
        public CReadFile(string fileName, bool isUserFile) : this(fileName, isUserFile, CStreamReader.FULL_CACHE, 0) { }
        public CReadFile(string fileName, long cacheSize) : this(fileName, cacheSize, 0) { }
		public CReadFile(string fileName, bool isUserFile, long cacheSize) : this(fileName, isUserFile, cacheSize, 0) { }
		public CReadFile(string fileName, long cacheSize, int startOffset) : this(fileName, false, cacheSize, startOffset) { }
		public CReadFile(string fileName, bool isUserFile, long cacheSize, int startOffset) {
            if (!isUserFile) {
                this.OpenResource(fileName, cacheSize, startOffset);
            } else {
                this.OpenUserFile(fileName, cacheSize, startOffset);
            }
		}
		
        /// <summary>
        /// The inherited stream is closed first, so the stream opened from the store is gone before
        /// the store itself is disposed.
        /// </summary>
        public override void Release() {
            base.Release();

            if (m_storage != null) {
                m_storage.Dispose();
                m_storage = null;
            }
        }
        public virtual void OpenResource(string fileName, long cacheSize, int startOffset) {
            // Any previous file is released first, so a failed open leaves the reader empty
            // instead of still holding the old file.
            this.Release();
            if (string.IsNullOrEmpty(fileName)) return;

            try {
                // When RalvaTor.Content is set and the library config flag asks for it, the name
                // is resolved under that content root directory.
                if (RalvaTor.Content != null && WP7CGame.LibConfig.IO_StreamReaderAddContentFolder) {
                    fileName = Path.Combine(RalvaTor.Content.RootDirectory, fileName);
                }
                m_stream = TitleContainer.OpenStream(fileName);
            } catch (Exception) {                              
                return;
            }

            this.InitializeStream(cacheSize, startOffset);
        }
        public virtual void OpenUserFile(string fileName, long cacheSize, int startOffset) {
            if (string.IsNullOrEmpty(fileName)) return;

            if (m_storage == null) {
                m_storage = IsolatedStorageFile.GetUserStoreForApplication();
            }

            try {
                // Nothing is opened unless the file exists. SetStream releases any previous stream
                // and cache before taking the new one.
                if (UserFileExists(fileName)) {
                    IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, System.IO.FileMode.Open, m_storage);
                    this.SetStream(stream, cacheSize, startOffset);
                }
            } catch (System.Exception) { }
        }


        public static CReadFile Open(string fileName) {
            return Open(fileName, false);
        }
        public static CReadFile Open(string fileName, bool isUserFile) {
            // The constructors default to FULL_CACHE, but this overload uses DEFAULT_CACHE, so the
            // cache size comes from the library config.
            return Open(fileName, isUserFile, CStreamReader.DEFAULT_CACHE, 0);
        }
        public static CReadFile Open(string fileName, long cacheSize, int startOffset) {
            return Open(fileName, false, cacheSize, startOffset);
        }
        public static CReadFile Open(string fileName, bool isUserFile, long cacheSize, int startOffset) {
            CReadFile file = new CReadFile();
            if (!isUserFile) {
                file.OpenResource(fileName, cacheSize, startOffset);
            } else {
                file.OpenUserFile(fileName, cacheSize, startOffset);
            }
            // A reader counts as opened if it holds a cache, where the stream may already be
            // closed after a full load, or a live stream.
            if (file.Cache != null || file.Stream != null) {
                return file;
            }
            file.Release();
            return null;
        }

        public static void Close(CReadFile file) {
            if (file == null) return;

            file.Release();
        }

        public static bool UserFileExists(string fileName) {
            try {
                // Opens its own store instance and disposes it after the check. Any exception is
                // reported as the file not existing.
                using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication()) {
                    return storage.FileExists(fileName);
                }
            } catch (System.Exception) { }
            return false;
        }
	}
}
