/*
 * Manages save files in the application's isolated storage in two ways. An instance holds a fixed
 * number of file slots, each with a name, at most one open reader and at most one open writer.
 * SetUserFile names a slot, BeginRead or BeginWrite opens a stream over its file, and EndRead or
 * EndWrite releases that stream; the overloads without an index act on slot 0. The static methods
 * need no instance: they open and dispose the store on each call and save or load whole objects
 * with DataContractSerializer. Most failures become false or null results; ReadObject instead
 * passes its exceptions to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.IO;

using WP7Lib.Cpp;

namespace WP7Lib.IO
    {
    public class GameSave
        {

        /// <summary>
        /// The three lists run in parallel, so index i of each refers to the same file slot.
        /// </summary>
        protected List<CStreamReader> m_reader = null;
        protected List<CStreamWriter> m_writer = null;
        protected List<String> m_fileNames = null;

        /// <summary>
        /// Opened in the constructor and disposed by Release; the instance methods rely on it being
        /// open.
        /// </summary>
        protected IsolatedStorageFile m_gameSaveStorage = null;
        //------------------------------------------------------------------------------
        public CStreamReader Reader { get { return m_reader[0]; } }

        public List<CStreamReader> Readers { get { return m_reader; } }

        public CStreamWriter Writer { get { return m_writer[0]; } }

        public List<CStreamWriter> Writers { get { return m_writer; } }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="nbOfUserFiles">Nombre de fichiers utilisateur</param>
        public GameSave(int nbOfUserFiles)
            {

            m_gameSaveStorage = IsolatedStorageFile.GetUserStoreForApplication();

            m_fileNames = new List<string>(nbOfUserFiles);
            m_reader = new List<CStreamReader>(nbOfUserFiles);
            m_writer = new List<CStreamWriter>(nbOfUserFiles);

            // Filling the lists with null makes their Count equal nbOfUserFiles, which the index
            // setters in SetUserFile, BeginRead and BeginWrite require; a capacity alone would
            // make those assignments throw.
            for ( int i = 0; i < nbOfUserFiles; ++i )
                {
                m_fileNames.Add(null);
                m_reader.Add(null);
                m_writer.Add(null);
                }
            }
        //------------------------------------------------------------------------------
        public void SetUserFile(int index, String fileName)
            {
            // index must be below the slot count given to the constructor, and the name is not
            // checked against storage here.
            m_fileNames[index] = fileName;
            }
        //------------------------------------------------------------------------------
        public void SetUserFiles(String[] files)
            {
            // files[i] goes to slot i, so more names than slots makes SetUserFile throw, while
            // fewer names leaves the later slots as they were.
            for ( int i = 0; i < files.Length; ++i )
                {
                SetUserFile(i, files[i]);
                }
            }
        //------------------------------------------------------------------------------
        //------------------------------------------------------------------------------
        /// <summary>
        /// Indique si le fichier existe
        /// </summary>
        /// <returns>true si le fichier existe, sinon false</returns>
        public bool Exists()
            {
            return this.Exists(0);
            }
        //------------------------------------------------------------------------------
        public bool Exists(int index)
            {
            try
                {
                // Any exception is swallowed and reported as false, including one from an index
                // outside the slots.
                return m_gameSaveStorage.FileExists(m_fileNames[index]);
                }
            catch { }
            return false;
            }
        //------------------------------------------------------------------------------
        /// <summary>
        /// Detruit le fichier de sauvegarde
        /// </summary>
        public bool Delete()
            {
            return Delete(0);
            }
        //------------------------------------------------------------------------------
        public bool Delete(int index)
            {
            try
                {
                // A missing file counts as success, so true means the file is gone afterwards, not
                // that anything was deleted.
                if ( Exists(index) )
                    {
                    m_gameSaveStorage.DeleteFile(m_fileNames[index]);
                    }
                }
            catch
                {
                return false;
                }
            return true;
            }        
        //------------------------------------------------------------------------------
        public CStreamReader BeginRead()
            {
            return BeginRead(0);
            }
        //------------------------------------------------------------------------------
        public CStreamReader BeginRead(int index)
            {
            // When the file is missing, the slot is left unchanged and its current content is
            // returned; when opening fails, GetReadStream returns null and that null is stored.
            if ( Exists(index) )
                {
                m_reader[index] = GetReadStream(index, CStreamReader.FULL_CACHE, 0);
                }
            return m_reader[index];
            }
        //------------------------------------------------------------------------------
        public void EndRead()
            {
            EndRead(0);
            }
        //------------------------------------------------------------------------------
        public void EndRead(int index)
            {
            // Clearing the slot after Release means each reader is released once, and a second
            // EndRead does nothing.
            if ( m_reader[index] != null )
                {
                m_reader[index].Release();
                m_reader[index] = null;
                }
            }
        //------------------------------------------------------------------------------
        public CStreamWriter BeginWrite()
            {
            return BeginWrite(0);
            }

        //------------------------------------------------------------------------------
        public CStreamWriter BeginWrite(int index)
            {
            // Any writer already in the slot is replaced without being released, so call EndWrite
            // before beginning again on the same index; on failure the slot becomes null.
            m_writer[index] = GetWriteStream(index);
            return m_writer[index];
            }

        //------------------------------------------------------------------------------
        public void EndWrite()
            {
            EndWrite(0);
            }
        //------------------------------------------------------------------------------
        public void EndWrite(int index)
            {
            if ( m_writer[index] != null )
                {
                m_writer[index].Release();
                m_writer[index] = null;
                }
            }
        //------------------------------------------------------------------------------
        private CStreamReader GetReadStream(int index, long cacheSize, int startOffset)
            {
            CStreamReader reader = null;
            try
                {
                // Anything thrown by the open, by creating the reader or by SetStream becomes a
                // null result.
                if ( Exists(index) )
                    {
                    // The file stream is handed to the reader and is not disposed here.
                    IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(m_fileNames[index], FileMode.Open, m_gameSaveStorage);
                    reader = new CStreamReader();
                    reader.SetStream(fileStream, cacheSize, startOffset);
                    }
                }
            catch
                {
                return null;
                }
            return reader;
            }
        //------------------------------------------------------------------------------
        private CStreamWriter GetWriteStream(int index)
            {
            CStreamWriter writer = null;
            try
                {
                IsolatedStorageFileStream fileStream = null;
                if ( Exists(index) )
                    {
                    // An existing file is truncated to zero length so that old bytes cannot remain
                    // past the new content, and a missing one is created with CreateNew.
                    fileStream = new IsolatedStorageFileStream(m_fileNames[index], FileMode.Truncate, m_gameSaveStorage);
                    }
                else
                    {
                    fileStream = new IsolatedStorageFileStream(m_fileNames[index], FileMode.CreateNew, m_gameSaveStorage);
                    }
                writer = new CStreamWriter();
                // Ownership of the stream passes to the writer; this method does not dispose it.
                writer.SetStream(fileStream);
                }
            catch
                {
                return null;
                }
            return writer;
            }
        //------------------------------------------------------------------------------
        public void Release()
            {
            // Afterwards the instance holds no store, so it should not be used for further file
            // operations.
            m_gameSaveStorage.Dispose();
            m_gameSaveStorage = null;
            }
        //------------------------------------------------------------------------------
        public static bool Exists(String filename)
            {
            bool result = false;
            try
                {
                // Opens and disposes its own store, so it works without an instance and leaves any
                // instance's store alone.
                using ( IsolatedStorageFile gameSaveStorage = IsolatedStorageFile.GetUserStoreForApplication() )
                    {
                    result = gameSaveStorage.FileExists(filename);
                    }
                }
            catch { }
            return result;
            }
        //------------------------------------------------------------------------------
        /// <summary>
        /// Sauvegarde l'objet dans un fichier
        /// </summary>
        /// <param name="saveObject">Objet à sauvegarder</param>
        /// <param name="filename">Nom du fichier</param>
        public static bool SaveObject<T>(T saveObject, String filename)
            {
            try
                {
                using ( IsolatedStorageFile gameSaveStorage = IsolatedStorageFile.GetUserStoreForApplication() )
                    {
                    // FileMode.Create replaces any existing file of that name.
                    using ( IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(filename, FileMode.Create, gameSaveStorage) )
                        {
                        // on crée un serialiser
                        DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                        // T must be serializable under data contract rules. Any failure returns
                        // false, possibly after the file was already created or emptied.
                        serializer.WriteObject(fileStream, saveObject);
                        }
                    }
                }
            catch
                {
                return false;
                }
            return true;
            }
        //------------------------------------------------------------------------------
        /// <summary>
        /// Lecture de l'objet en utilisant l'état sauvegardé
        /// </summary>
        public static T ReadObject<T>(String filename)
            {
            T result = default(T);
            try
                {
                using ( IsolatedStorageFile gameSaveStorage = IsolatedStorageFile.GetUserStoreForApplication() )
                    {
                    // A missing file yields default(T), which is null for reference types, rather
                    // than an exception.
                    if ( gameSaveStorage.FileExists(filename) )
                        {
                        // Existence was checked just before, so this call normally opens the file
                        // rather than creating it.
                        using ( IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(filename, FileMode.OpenOrCreate, gameSaveStorage) )
                            {
                            // An empty file also yields default(T) instead of a deserialization
                            // error.
                            if ( fileStream.Length > 0 )
                                {

                                DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                                result = (T)serializer.ReadObject(fileStream);
                                }

                            }
                        }
                    }
                }
            catch ( Exception ex )
                {
                // Errors reach the caller here, unlike in SaveObject, which returns false.
                throw ex;
                }
            return result;
            }
        //------------------------------------------------------------------------------
        }
    }
