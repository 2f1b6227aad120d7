/*
 * Opens files for writing in the application's isolated storage and hands the stream to the
 * CStreamWriter base through SetStream. Each CWriteFile owns one IsolatedStorageFile handle, which
 * OpenUserFile creates on first use and Release disposes after the base has released its stream.
 * Open is the usual entry point: it builds the writer and, if the base then reports no Stream,
 * releases it and returns null. Both Close forms just call Release, and the static one ignores
 * null.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace WP7Lib.IO
{
    public class CWriteFile : CStreamWriter
    {
        #region members

        private IsolatedStorageFile m_storage;

        #endregion

        #region ctors

        /// <summary>
        /// Opens no file, so OpenUserFile must be called before anything is written.
        /// </summary>
        public CWriteFile()
            : this(null, false, true)
        {
        }

        public CWriteFile(string fileName, bool isUserFile, bool clear = true)
        {
            if (isUserFile)
            {
                OpenUserFile(fileName, clear);
            }
        }

        #endregion

        #region methods

        #region public

        public bool OpenUserFile(string fileName, bool clear = true)
        {
            // For isolated storage
            if (m_storage == null)
            {
                m_storage = IsolatedStorageFile.GetUserStoreForApplication();
            }

            try
            {
                IsolatedStorageFileStream stream = null;

                // Truncate empties an existing file, while OpenOrCreate keeps its bytes and writes
                // over them from the start.
                var mode = clear ? FileMode.Truncate : FileMode.OpenOrCreate;

                // Check if file exist
                if (CReadFile.UserFileExists(fileName) == false)
                {
                    mode = FileMode.CreateNew;
                }

                stream = new IsolatedStorageFileStream(fileName, mode, FileAccess.Write, m_storage);

                SetStream(stream);
            }
            catch (Exception)
            {
                // Any exception leads to false, and the storage handle stays open until Release.
                return false;
            }

            return true;
        }

        public void Close()
        {
            CWriteFile.Close(this);
        }

        #endregion

        #region static

        public static CWriteFile Open(string fileName, bool isUserFile, bool clear = true)
        {
            var file = new CWriteFile(fileName, isUserFile, clear);

            if (file.Stream == null)
            {
                file.Release();
                return null;
            }

            return file;
        }

        public override void Release()
        {
            base.Release();

            if (m_storage != null)
            {
                m_storage.Dispose();
                m_storage = null;
            }
        }

        public static void Close(CWriteFile file)
        {
            if (file != null)
            {
                file.Release();
            }
        }

        #endregion

        #endregion
    }
}
