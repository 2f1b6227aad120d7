/*
 * Keeps a catalogue of sounds addressed by an integer file index, where the index picks a name
 * from s_fileNamesList and the loaded CSound lives in s_sounds at the same position that its file
 * index holds in s_loadedSoundsIndices. Init must run first, because it builds those lists, the
 * per-type volume table, the rotating content-manager slots, the background-music slots and the
 * audio listeners. Sounds are loaded either straight away or by marking them and calling
 * LoadAllMarkedSounds. Play, stop, pause, pitch, pan and volume calls all go from file name to
 * file index to list position to CSound, and most of them funnel into DoSoundAction. Nothing loads
 * or plays until StartUp or SetSoundOn(true) sets s_soundOn, and Update feeds the listener
 * position to the listener and to every sound each frame.
 */
#region Using Statements
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using WP7Lib;
using WP7Lib.IO;

#endregion

namespace WP7Lib.Sound
{
    /// <summary>
    /// Quan ly am thanh
    /// </summary>
    public static class CSoundManager
    {
        #region Init
        /// <summary>
        /// Init the sound manager with a content manager
        /// </summary>
        /// <param name="contentManager"></param>
        public static void Init(ResourceManager contentManager)
        {
            // Leaves the file-name list null, so names must be supplied later through SetFileNames
            // or AddFileName before anything is marked or loaded by index or name.
            Init(contentManager, null, null);
        }

        /// <summary>
        /// Init the sound manager with a content manager and the sound file names
        /// </summary>
        /// <param name="contentManager"></param>
        /// <param name="soundFileNames"></param>
        public static void Init(ResourceManager contentManager, List<string> soundFileNames)
        {
            Init(contentManager, soundFileNames, null);
        }

        /// <summary>
        /// Init the sound manager with a content manager and the sound file names
        /// </summary>
        /// <param name="contentManager"></param>
        /// <param name="soundFileNames"></param>
        public static void Init(ResourceManager contentManager, string[] soundFileNames)
        {
            // The array is copied into a list by the private Init, so later changes to the
            // caller's array are not seen.
            Init(contentManager, null, soundFileNames);
        }

        private static void Init(ResourceManager contentManager, List<string> soundFileNames, string[] soundFileNamesArray)
        {
            // One volume slot per sound type, indexed by (int)SoundType, all starting at full
            // volume 1.0; later volume calls clamp to the range 0 to 1.
            s_volumes = new float[10];
            s_masterVolume = 1.0f;
            for (int i = 0; i < s_volumes.Length; i++)
            {
                s_volumes[i] = 1.0f;
            }

            // The public overloads pass only one of the two name collections, so at most one of
            // them is non-null here.
            if (soundFileNamesArray != null)
            {
                s_fileNamesList = soundFileNamesArray.ToList();
            }
            else
            {
                s_fileNamesList = soundFileNames;
            }

            // Every slot gets the same manager, so LoadSound's rotation across slots only spreads
            // loads over different managers if other code replaces entries in these arrays.
            s_soundContentManager = new ResourceManager[MAX_SOUND_CONTENT_MANAGER];
            for (int i = 0; i < MAX_SOUND_CONTENT_MANAGER; i++)
            {
                s_soundContentManager[i] = contentManager;
            }

            s_musicContentManager = new ResourceManager[MAX_MUSIC_CONTENT_MANAGER];
            for (int i = 0; i < MAX_MUSIC_CONTENT_MANAGER; i++)
            {
                s_musicContentManager[i] = contentManager;
            }

            // s_sounds and s_loadedSoundsIndices are kept in step: every add or remove touches
            // both at the same position, which is what lets IndexOf on the indices list locate the
            // matching CSound.
            s_sounds = new List<CSound>();
            s_loadedSoundsIndices = new List<int>();
            // Holds the music sounds currently tracked as background music; the length comes from
            // the library config and limits how many can be tracked at once.
            s_currentBGM = new CSound[WP7CGame.LibConfig.Sound_MaxMusicPlaying];

            // The array is filled here so SetListenerPos can write to slot 0 without creating it
            // first.
            s_listeners = new AudioListener[WP7CGame.LibConfig.Sound_MaxListeners];
            for (int i = 0; i < s_listeners.Length; i++)
            {
                s_listeners[i] = new AudioListener();
            }
        }
        #endregion

        #region Mark
        /// <summary>
        /// Mark a sound to be loaded later
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <param name="isMusic"></param>
        public static void MarkSoundForLoading(int soundFileIndex, bool isMusic)
        {
            // true maps to SoundType.Music and false to SoundType.Sfx.
            MarkSoundForLoading(soundFileIndex, isMusic ? SoundType.Music : SoundType.Sfx);
        }

        /// <summary>
        /// Mark a sound to be loaded later
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <param name="type"></param>
        public static void MarkSoundForLoading(int soundFileIndex, SoundType type)
        {
            // Marking is silently ignored until a file-name list exists.
            if (s_fileNamesList == null)
                return;

            // A file index that is already present only has its flag set again, so marking twice
            // creates one entry.
            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index == -1)
            {
                // The placeholder has neither a SoundEffect nor a Song, which LoadSound reads as
                // not loaded yet, so the later load replaces it in place.
                s_sounds.Add(new CSound(null, null, soundFileIndex, type));
                s_loadedSoundsIndices.Add(soundFileIndex);
                index = s_loadedSoundsIndices.Count - 1;
            }
            s_sounds[index].IsSoundUsed = true;
        }

        /// <summary>
        /// Load all sounds marked for loading
        /// </summary>
        public static void LoadAllMarkedSounds()
        {
            if (s_sounds == null)
                return;

            // Iterates a copy because LoadSound can call UnloadAll(SoundType.Music), which removes
            // entries from s_sounds and would shift positions under a live loop.
            List<CSound> sounds = new List<CSound>(s_sounds);
            for (int i = 0; i < sounds.Count; i++)
            {
                if (sounds[i] != null && sounds[i].IsSoundUsed)
                {
                    // Only entries still flagged as used are loaded, with the type recorded when
                    // they were marked.
                    LoadSound(sounds[i].SoundID, sounds[i].Type);
                }
            }
        }
        #endregion

        #region Load
        /// <summary>
        /// Load a sound
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <returns></returns>
        public static bool LoadSound(int soundFileIndex)
        {
            return LoadSound(soundFileIndex, SoundType.Sfx);
        }

        /// <summary>
        /// Load a sound
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <param name="isMusic"></param>
        /// <returns></returns>
        public static bool LoadSound(int soundFileIndex, bool isMusic)
        {
            return LoadSound(soundFileIndex, isMusic ? SoundType.Music : SoundType.Sfx);
        }

        /// <summary>
        /// Load a sound
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool LoadSound(int soundFileIndex, SoundType type)
        {
            // s_soundOn starts false, so loading fails until StartUp or SetSoundOn(true) has been
            // called.
            if (!s_soundOn)
                return false;
            // Also catches the -1 that a failed file-name lookup produces.
            if (soundFileIndex < 0)
                return false;

            string fullName = null;
            // Voice sounds take Voice_BasePath, but only when Sound_BasePath is non-empty; with an
            // empty Sound_BasePath every type uses the bare name. This lookup runs outside any try
            // block, so an index past the end of the name list throws from the list indexer.
            if (!String.IsNullOrEmpty(WP7CGame.LibConfig.Sound_BasePath))
            {
                if (type == SoundType.Voice)
                {
                    fullName = Path.Combine(WP7CGame.LibConfig.Voice_BasePath, s_fileNamesList[soundFileIndex]);
                }
                else
                {
                    fullName = Path.Combine(WP7CGame.LibConfig.Sound_BasePath, s_fileNamesList[soundFileIndex]);
                }

            }
            else
            {
                fullName = s_fileNamesList[soundFileIndex];
            }

            // An entry that already holds a Song or SoundEffect counts as loaded and returns true
            // without touching the content manager; a placeholder from MarkSoundForLoading falls
            // through and is loaded.
            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index != -1)
            {
                if (s_sounds[index].Song != null || s_sounds[index].SoundEffect != null)
                {
                    return true;
                }
            }
            

            SoundEffect se = null;
            Song song = null;
            // Music can be loaded as a Song for the media player path; every other case, including
            // music when Sound_UseMediaPlayer is off, loads a SoundEffect.
            if (WP7CGame.LibConfig.Sound_UseMediaPlayer && type == SoundType.Music)
            {
                try
                {
                    if (WP7CGame.LibConfig.Sound_OneMusicLoaded)
                    {
                        // With Sound_OneMusicLoaded set, every music entry is unloaded first,
                        // including music placeholders, so only the new track stays loaded.
                        UnloadAll(SoundType.Music);
                    }
                    // The music channel picks a slot by modulo; nothing in this class advances
                    // s_musicContentChannel, so music uses whichever slot it currently points at.
                    int cid = s_musicContentChannel % MAX_MUSIC_CONTENT_MANAGER;
                    song = s_musicContentManager[cid].Load<Song>(fullName);
                }
                catch (Exception)
                {
                    // A load exception returns false and adds no entry.
                    return false;
                }

                if (song == null)
                {
                    return false;
                }
            }
            else
            {
                try
                {
                    if (type == SoundType.Music)
                    {
                        if (WP7CGame.LibConfig.Sound_OneMusicLoaded)
                        {
                            UnloadAll(SoundType.Music);
                        }
                        int cid = s_musicContentChannel % MAX_MUSIC_CONTENT_MANAGER;
                        se = s_musicContentManager[cid].Load<SoundEffect>(fullName);
                    }
                    else
                    {
                        int cid = s_soundContentChannel % MAX_SOUND_CONTENT_MANAGER;
                        // The effect slot rotates per load: with four slots, a channel value of 5
                        // loads through slot 5 % 4 = 1, and the increment afterwards moves the
                        // next effect to slot 2.
                        se = s_soundContentManager[cid].Load<SoundEffect>(fullName);
                        s_soundContentChannel++;
                    }
                }
                catch (Exception)
                {
                    return false;
                }

                if (se == null)
                {
                    return false;
                }
            }

            // Looked up again because the music unload above may have removed or shifted entries
            // since the first lookup.
            index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index == -1)
            {
                s_sounds.Add(new CSound(se, song, soundFileIndex, type));
                s_loadedSoundsIndices.Add(soundFileIndex);
            }
            else
            {
                // Replaces the placeholder left by MarkSoundForLoading at the same position, so
                // the two parallel lists stay aligned.
                s_sounds[index] = new CSound(se, song, soundFileIndex, type);
            }
            return true;
        }

        /// <summary>
        /// add ef into 
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <param name="se"></param>
        /// <returns></returns>
        public static bool LoadEffect(int soundFileIndex, SoundEffect se)
        {
            // Takes an already created SoundEffect instead of loading one by name; negative
            // indices and null effects are rejected.
            if (soundFileIndex < 0)
                return false;
            if (se == null)
                return false;

            // Appends without checking for an existing entry, so if the file index is already
            // present, IndexOf-based lookups keep finding the earlier entry.
            s_sounds.Add(new CSound(se, null, soundFileIndex, false));
            s_loadedSoundsIndices.Add(soundFileIndex);

            return true;
        }

        /// <summary>
        /// Load a sound file, a sound file will be unloaded only when change to another level
        /// </summary>
        /// <param name="soundFileName"></param>
        /// <returns></returns>
        public static bool LoadSound(string soundFileName)
        {
            // An unknown name gives -1, which LoadSound turns into false; a null name list throws
            // here.
            int fileIndex = s_fileNamesList.IndexOf(soundFileName);

            return LoadSound(fileIndex);
        }
        #endregion

        #region Unload
        /// <summary>
        /// Unload a AudioFile
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <returns></returns>
        public static bool UnloadSound(int soundFileIndex)
        {
            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index == -1)
                return false;

            // The position in the parallel lists is passed on, not the file index.
            UnloadSoundInternal(index);

            return true;
        }

        /// <summary>
        /// Unload internal
        /// </summary>
        /// <param name="index"></param>
        private static void UnloadSoundInternal(int index)
        {
            CSound si = s_sounds[index];
            s_sounds[index] = null;
            // Clears every background-music slot that points at this sound so later volume and
            // slot searches do not reach a disposed sound.
            for (int i = 0; i < s_currentBGM.Length; i++)
            {
                if (s_currentBGM[i] == si)
                    s_currentBGM[i] = null;
            }

            // Release runs before the entry leaves the lists, and Dispose runs after, removing the
            // same position from both lists so they stay paired.
            si.Release();
            s_sounds.RemoveAt(index);
            s_loadedSoundsIndices.RemoveAt(index);
            si.Dispose();
            si = null;
        }

        public static bool UnloadSound(string soundFileName)
        {
            // An unknown name gives -1, which finds no entry and returns false.
            int fileIndex = s_fileNamesList.IndexOf(soundFileName);
            return UnloadSound(fileIndex);
        }

        public static bool UnloadSound(CSound si)
        {
            // Reverse lookup by reference; a sound not in the manager gives -1 and normally yields
            // false.
            return UnloadSound(GetSoundFileIndex(si));
        }

        public static bool UnloadAll()
        {
            // Each pass removes the entry at position 0, so the count falls by one until the lists
            // are empty.
            while (s_loadedSoundsIndices.Count > 0)
            {
                UnloadSound(s_loadedSoundsIndices[0]);
            }
            s_sounds.Clear();
            s_loadedSoundsIndices.Clear();
            return true;
        }

        public static void UnloadAll(SoundType type)
        {
            // After a removal the next entry slides into position i, so i is stepped back to check
            // it; for types Music, Sfx, Music the first removal moves Sfx to 0 and the loop looks
            // at it again.
            for (int i = 0; i < s_loadedSoundsIndices.Count; i++)
            {
                if (s_sounds[i].Type == type)
                {
                    UnloadSoundInternal(i);
                    i--;
                }
            }
        }
        #endregion

        #region Update
        /// <summary>
        /// The last listener position and direction from Update; getDistanceFromListener reads
        /// s_listenerPos.
        /// </summary>
        static float[] s_listenerPos = new float[3];
        static float[] s_listenerForward = new float[3];
        /// <summary>
        /// Update float dt, float listenerX, float listenerY, float listenerZ, float dirX, float dirY, float dirZ
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="listenerX"></param>
        /// <param name="listenerY"></param>
        /// <param name="listenerZ"></param>
        public static void Update(float dt, float listenerX,
            float listenerY, float listenerZ, float dirX, float dirY, float dirZ)
        {
            s_listenerPos[0] = listenerX;
            s_listenerPos[1] = listenerY;
            s_listenerPos[2] = listenerZ;

            s_listenerForward[0] = dirX;
            s_listenerForward[1] = dirY;
            s_listenerForward[2] = dirZ;

            // Only listener slot 0 is moved.
            SetListenerPos(s_listenerPos, s_listenerForward);
            foreach (CSound si in s_sounds)
            {
                // Each remaining sound gets the frame time and the listener coordinates.
                if (si != null)
                    si.Update(dt, listenerX, listenerY, listenerZ);
            }
        }

        #endregion

        #region PlaySound
        /// <summary>
        /// Play a sound
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <param name="loop"></param>
        /// <returns></returns>
        public static CSound PlaySound(int soundFileIndex, bool loop = false)
        {
            // Goes through the bool overload to the SoundType overload, so with
            // Sound_LoadSoundOnPlay a sound that is not loaded is loaded on demand as Sfx.
            return PlaySound(false, soundFileIndex, loop);
        }

        public static CSound Play3D(int soundFileIndex, bool loop = true, float near = 0, float far = 1)
        {
            // near and far are staged in statics and read by the SoundType overload of PlaySound,
            // which copies them onto the sound and resets them.
            s_near = near;
            s_far = far;
            return PlaySound(false, soundFileIndex, loop);
        }

        /// <summary>
        /// Play a sound
        /// </summary>
        /// <param name="soundFileName"></param>
        /// <param name="loop"></param>
        /// <returns></returns>
        public static CSound PlaySound(string soundFileName, bool loop = false)
        {
            return PlaySound(false, soundFileName, loop);
        }

        /// <summary>
        /// Play a sound and set it as BG sound ?
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <param name="loop"></param>
        /// <returns></returns>
        public static CSound PlaySoundAsBG(int soundFileIndex, bool loop = false)
        {
            // true selects SoundType.Music, so the sound is registered in a background-music slot
            // and scaled by the music volume.
            return PlaySound(true, soundFileIndex, loop);
        }

        /// <summary>
        /// Play a sound 
        /// </summary>
        /// <param name="soundFileName"></param>
        /// <param name="loop"></param>
        /// <returns></returns>
        public static CSound PlaySoundAsBG(string soundFileName, bool loop = false)
        {
            return PlaySound(true, soundFileName, loop);
        }

        /// <summary>
        /// Play a sound
        /// </summary>
        /// <param name="isMusic"></param>
        /// <param name="soundFileIndex"></param>
        /// <param name="loop"></param>
        /// <returns></returns>
        public static CSound PlaySound(bool isMusic, int soundFileIndex, bool loop = false)
        {
            // Defaults are volume 1.0, no fade-in, no position and pitch 0.
            return PlaySound(isMusic, soundFileIndex, loop, 1.0f, 0, null, 0.0f);
        }

        public static CSound PlaySound(bool isMusic, int soundFileIndex, bool loop, float volume)
        {
            return PlaySound(isMusic, soundFileIndex, loop, volume, 0, null, 0.0f);
        }

        public static CSound PlaySound(bool isMusic, int soundFileIndex, bool loop, float volume, int fadeInTime)
        {
            return PlaySound(isMusic, soundFileIndex, loop, volume, fadeInTime, null, 0.0f);
        }

        public static CSound PlaySound(bool isMusic, int soundFileIndex, bool loop, float volume, int fadeInTime, float[] position)
        {
            return PlaySound(isMusic, soundFileIndex, loop, volume, fadeInTime, position, 0.0f);
        }

        public static CSound PlaySound(bool isMusic, int soundFileIndex, bool loop, float volume, int fadeInTime, float[] position, float pitch)
        {
            if (!s_soundOn)
                return null;
            // Forwards to the SoundType overload, which can also load the sound on demand.
            return PlaySound(isMusic ? SoundType.Music : SoundType.Sfx, soundFileIndex, loop, volume, fadeInTime, position, pitch);
        }

        /// <summary>
        /// Play a sound
        /// </summary>
        /// <param name="isMusic"></param>
        /// <param name="soundFileName"></param>
        /// <param name="loop"></param>
        /// <returns></returns>
        public static CSound PlaySound(bool isMusic, string soundFileName, bool loop)
        {
            // An unknown name gives -1, which finds no loaded entry; it then returns null, or
            // fails when Sound_LoadSoundOnPlay makes LoadSound look up that name.
            int fileIndex = s_fileNamesList.IndexOf(soundFileName);
            return PlaySound(isMusic, fileIndex, loop);
        }

        /// <summary>
        /// Play a sound
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <param name="loop"></param>
        /// <param name="volume"></param>
        /// <param name="fadeInTime"></param>
        /// <param name="position"></param>
        /// <param name="pitch"></param>
        /// <returns></returns>
        public static CSound PlaySound(int soundFileIndex, bool loop,
            float volume = 1.0f, int fadeInTime = 0,
            float[] position = null, float pitch = 0.0f)
        {
            // This overload only plays sounds that are already loaded and does not apply the near
            // and far values staged by Play3D.
            if (!s_soundOn)
                return null;

            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index == -1)
            {
                return null;
            }
            CSound si = s_sounds[index];

            PlaySound(si, loop, volume, fadeInTime, position, pitch);
            return si;
        }

        public static CSound PlaySound(SoundType type, int soundFileIndex, bool loop,
            float volume = 1.0f, int fadeInTime = 0,
            float[] position = null, float pitch = 0.0f)
        {
            if (!s_soundOn)
                return null;

            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index == -1)
            {
                // With Sound_LoadSoundOnPlay off, playing a sound that is not loaded just returns
                // null.
                if (!WP7CGame.LibConfig.Sound_LoadSoundOnPlay)
                    return null;
                if (LoadSound(soundFileIndex, type))
                {
                    // The recursive call finds the entry that was just loaded, so it recurses only
                    // once.
                    return PlaySound(type, soundFileIndex, loop, volume, fadeInTime, position, pitch);
                }
                else
                {
                    // Load failures are written to the console and return null rather than
                    // throwing.
                    Console.WriteLine("Error load sound {0}", soundFileIndex);
                    return null;
                }
            }

            CSound si = s_sounds[index];
            // The staged values are consumed by one play: Play3D(3, true, 2, 10) sets m_near 2 and
            // m_far 10 on this sound, then the statics go back to 0 and 1 for later calls.
            si.m_near = s_near;
            si.m_far = s_far;
            s_near = 0;
            s_far = 1;
            PlaySound(si, loop, volume, fadeInTime, position, pitch);

            return si;
        }

        /// <summary>
        /// Play sound internal
        /// </summary>
        /// <param name="si"></param>
        /// <param name="loop"></param>
        /// <param name="volume"></param>
        /// <param name="fadeInTime"></param>
        /// <param name="position"></param>
        /// <param name="pitch"></param>
        public static void PlaySound(CSound si, bool loop, float volume = 1.0f,
            int fadeInTime = 0, float[] position = null, float pitch = 0.0f)
        {
            // A sound that is already playing is not restarted and keeps its current volume and
            // pitch.
            if (si == null || si.IsPlaying())
                return;

            // add to bg list if its music
            if (si.Type == SoundType.Music)
            {
                // Keeps the sound if it already has a slot; otherwise it takes the first slot that
                // is empty or whose sound is neither playing nor paused.
                bool added = false;
                int emptyIndex = -1;
                for (int i = 0; i < s_currentBGM.Length; i++)
                {
                    if (s_currentBGM[i] == si)
                    {
                        added = true;
                        break;
                    }
                    else if (emptyIndex == -1 && (s_currentBGM[i] == null || !(s_currentBGM[i].IsPlaying() || s_currentBGM[i].IsPaused())))
                    {
                        emptyIndex = i;
                    }
                }

                // When every slot is busy the music still plays but is not tracked, so
                // SetVolume(SoundType.Music) will not reach it.
                if (!added && emptyIndex != -1)
                {
                    s_currentBGM[emptyIndex] = si;
                }
            }

            // The requested volume is scaled by the type volume: 0.5 requested with music volume
            // 0.8 plays at 0.4.
            volume *= s_volumes[(int)si.Type];

            if (position != null)
                si.SetPosition(ref position);
            si.SetPitch(pitch);

            // Pitch is applied both before and after Play.
            si.Play(loop, volume, fadeInTime);
            si.SetPitch(pitch);
        }

        #endregion

        #region StopSound

        public static bool StopSound(int soundFileIndex, int fadeOut = 0)
        {
            // Only Stop uses the fade-out value; the other actions ignore it.
            return DoSoundAction(SoundAction.Stop, soundFileIndex, fadeOut);
        }

        public static bool StopSound(string soundFileName)
        {
            return DoSoundAction(SoundAction.Stop, soundFileName);
        }

        public static bool StopSound(CSound theSound)
        {
            return DoSoundAction(SoundAction.Stop, theSound, 0);
        }

        public static void StopSoundAll()
        {
            DoSoundActionAll(SoundAction.Stop);
        }

        public static void StopSFXAll()
        {
            StopSFXAll(null);
        }

        public static void StopSFXAll(CSound excluded)
        {
            // The excluded sound is compared by reference; DoSoundAction with StopSfx leaves any
            // sound that is not Sfx untouched.
            foreach (CSound si in s_sounds)
            {
                if (si != excluded)
                    DoSoundAction(SoundAction.StopSfx, si, 0);
            }
        }

        public static void StopVoiceAll()
        {
            StopVoiceAll(null);
        }

        public static void StopVoiceAll(CSound excluded)
        {
            foreach (CSound si in s_sounds)
            {
                // Same as StopSFXAll, except StopVoice stops only Voice sounds.
                if (si != excluded)
                    DoSoundAction(SoundAction.StopVoice, si, 0);
            }
        }

        public static void StopMusicAll()
        {
            StopMusicAll(null);
        }

        public static void StopMusicAll(CSound excluded)
        {
            foreach (CSound si in s_sounds)
            {
                // StopMusic stops only music and also frees its background-music slots.
                if (si != excluded)
                    DoSoundAction(SoundAction.StopMusic, si, 0);
            }
        }
        #endregion

        #region PauseSound

        public static bool PauseSound(int soundFileIndex)
        {
            return DoSoundAction(SoundAction.Pause, soundFileIndex);
        }

        public static bool PauseSound(string soundFileName)
        {
            return DoSoundAction(SoundAction.Pause, soundFileName);
        }

        public static bool PauseSound(CSound theSound)
        {
            return DoSoundAction(SoundAction.Pause, theSound, 0);
        }

        public static void PauseSoundAll()
        {
            DoSoundActionAll(SoundAction.Pause);
        }

        #endregion

        #region ResumeSound

        public static bool ResumeSound(int soundFileIndex)
        {
            return DoSoundAction(SoundAction.Resume, soundFileIndex);
        }

        public static bool ResumeSound(string soundFileName)
        {
            return DoSoundAction(SoundAction.Resume, soundFileName);
        }

        public static bool ResumeSound(CSound theSound)
        {
            return DoSoundAction(SoundAction.Resume, theSound, 0);
        }

        public static void ResumeSoundAll()
        {
            DoSoundActionAll(SoundAction.Resume);
        }
        #endregion

        #region SetPitch

        static float s_pitch = 0.0f;

        public static bool SetPitch(int soundFileIndex, float value)
        {
            s_pitch = value;
            return DoSoundAction(SoundAction.SetPitch, soundFileIndex);
        }

        public static bool SetPitch(string soundFileName, float value)
        {
            s_pitch = value;
            return DoSoundAction(SoundAction.SetPitch, soundFileName);
        }

        public static bool SetPitch(CSound theSound, float value)
        {
            s_pitch = value;
            return DoSoundAction(SoundAction.SetPitch, theSound, 0);
        }
        #endregion

        #region SetPan

        static float s_pan = 0.0f;

        public static bool SetPan(int soundFileIndex, float value)
        {
            s_pan = value;
            return DoSoundAction(SoundAction.SetPan, soundFileIndex);
        }

        public static bool SetPan(string soundFileName, float value)
        {
            s_pan = value;
            return DoSoundAction(SoundAction.SetPan, soundFileName);
        }

        public static bool SetPan(CSound theSound, float value)
        {
            s_pan = value;
            return DoSoundAction(SoundAction.SetPan, theSound, 0);
        }
        #endregion

        #region DoSoundAction

        public static bool DoSoundAction(SoundAction action, int soundFileIndex, int fadeOut = 0)
        {
            // The file index is mapped to a list position first; sounds that are not loaded return
            // false.
            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index == -1)
                return false;

            CSound si = s_sounds[index];

            return DoSoundAction(action, si, fadeOut);
        }

        public static bool DoSoundAction(SoundAction action, string soundFileName)
        {
            // Despite its name, index is a file index here; an unknown name yields -1 and returns
            // false.
            int index = s_fileNamesList.IndexOf(soundFileName);
            return DoSoundAction(action, index, 0);
        }

        public static bool DoSoundAction(SoundAction action, CSound theSound, int fadeOut = 0)
        {
            // While sound is off every action is skipped yet reports success, so callers cannot
            // tell that nothing happened.
            if (!s_soundOn)
                return true;

            if (theSound == null)
                return false;

            switch (action)
            {
                case SoundAction.Stop:
                    theSound.Stop(fadeOut);
                    // A stopped music sound leaves its background-music slot, so the slot can be
                    // reused by the next music that is played.
                    if (theSound.Type == SoundType.Music)
                    {
                        for (int i = 0; i < s_currentBGM.Length; i++)
                        {
                            if (s_currentBGM[i] == theSound)
                                s_currentBGM[i] = null;
                        }
                    }
                    break;

                case SoundAction.Pause:
                    theSound.Pause();
                    break;

                case SoundAction.Resume:
                    theSound.Resume();
                    break;

                case SoundAction.SetPitch:
                    // s_pitch and s_pan are set by the SetPitch and SetPan wrappers just before
                    // this call.
                    theSound.SetPitch(s_pitch);
                    break;

                case SoundAction.SetPan:
                    theSound.SetPan(s_pan);
                    break;

                case SoundAction.StopSfx:
                    // The type-filtered stops end the sound without a fade.
                    if (theSound.Type == SoundType.Sfx)
                        theSound.Stop();
                    break;

                case SoundAction.StopVoice:
                    if (theSound.Type == SoundType.Voice)
                        theSound.Stop();
                    break;
                case SoundAction.StopMusic:
                    if (theSound.Type == SoundType.Music)
                    {
                        theSound.Stop();
                        for (int i = 0; i < s_currentBGM.Length; i++)
                        {
                            if (s_currentBGM[i] == theSound)
                                s_currentBGM[i] = null;
                        }
                    }
                    break;
            }

            return true;
        }

        public static void DoSoundActionAll(SoundAction action)
        {
            foreach (CSound si in s_sounds)
            {
                // Applies the action to each entry in s_sounds, including placeholders, which
                // DoSoundAction only skips when they are null.
                DoSoundAction(action, si, 0);
            }
        }
        #endregion

        #region SetVolume

        public static void SetSFXVolume(int volume)
        {
            // The int overload treats volume as a percentage: 50 becomes 0.5.
            SetVolume(SoundType.Sfx, volume);
        }

        public static void SetSFXVolume(float volume)
        {
            SetVolume(SoundType.Sfx, volume);
        }

        public static void SetBGMVolume(int volume)
        {
            SetVolume(SoundType.Music, volume);
        }

        public static void SetBGMVolume(float volume)
        {
            SetVolume(SoundType.Music, volume);
        }
        #endregion

        #region SetMasterVolume

        public static void SetMasterVolume(int volume)
        {
            // 75 becomes 0.75; this value is not clamped.
            SetMasterVolume(volume / 100.0f);
        }

        public static void SetMasterVolume(float volume)
        {
            // Stored as given, without clamping.
            s_masterVolume = volume;
        }
        #endregion

        #region IncVolume

        public static void IncBGMVolume(float step)
        {
            IncVolume(SoundType.Music, step);
        }
        public static void DecBGMVolume(float step)
        {
            DecVolume(SoundType.Music, step);
        }
        public static void IncSFXVolume(float step)
        {
            IncVolume(SoundType.Sfx, step);
        }
        public static void DecSFXVolume(float step)
        {
            DecVolume(SoundType.Sfx, step);
        }

        #endregion

        #region SetVolume

        public static void SetVolume(int soundFileIndex, float volume)
        {
            CSound sound = GetSoundInfo(soundFileIndex);

            if (sound == null)
                return;

            // Clamped to 0 to 1 and applied to this sound only; it is not stored, so a later
            // SetVolume for the type overwrites it.
            WP7Lib.Util.MathEx.Clamp(ref volume, 0.0f, 1.0f);

            sound.SetVolume(volume);
        }

        public static void IncVolume(SoundType type, float step)
        {
            // Clamped in SetVolume: a music volume of 0.9 plus a step of 0.2 gives 1.1, which is
            // stored as 1.0.
            SetVolume(type, s_volumes[(int)type] + step);
        }

        public static void DecVolume(SoundType type, float step)
        {
            SetVolume(type, s_volumes[(int)type] - step);
        }

        public static void SetVolume(SoundType type, float volume)
        {
            WP7Lib.Util.MathEx.Clamp(ref volume, 0.0f, 1.0f);

            // Stored first so that later plays scale by the new value even when no sound of this
            // type is playing.
            s_volumes[(int)type] = volume;

            // Music reaches only sounds held in background-music slots; other types reach every
            // loaded sound of that type, placeholders included.
            if (type == SoundType.Music)
            {
                for (int i = 0; i < s_currentBGM.Length; i++)
                {
                    if (s_currentBGM[i] != null)
                        s_currentBGM[i].SetVolume(volume);
                }
            }
            else
            {
                foreach (CSound info in s_sounds)
                {
                    if (info != null && info.Type == type)
                        info.SetVolume(volume);
                }
            }
        }

        public static void SetVolume(SoundType type, int volume)
        {
            // Percent input: 30 becomes 0.3 before clamping.
            SetVolume(type, volume / 100.0f);
        }
        #endregion

        #region IsPlaying

        public static bool IsPlaying(int soundFileIndex)
        {
            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index == -1)
                return false;

            // Placeholders and stopped sounds both report false through CSound.IsPlaying.
            return IsPlaying(s_sounds[index]);
        }

        public static bool IsPlaying(string soundFileName)
        {
            int index = s_fileNamesList.IndexOf(soundFileName);
            if (index == -1)
                return false;
            // index is a file index here, so this resolves through the int overload.
            return IsPlaying(index);
        }

        public static bool IsPlaying(CSound theSound)
        {
            if (theSound == null)
                return false;

            return theSound.IsPlaying();
        }
        #endregion

        #region Startup

        public static bool StartUp()
        {
            s_startedUp = true;

            // This is one of the two places that turn sound on; until then LoadSound returns false
            // and PlaySound returns null.
            s_soundOn = true;

            return s_startedUp;
        }

        public static bool ShutDown()
        {
            s_startedUp = false;

            // Unloads everything but leaves s_soundOn as it was.
            UnloadAll();

            return true;
        }
        #endregion

        #region ToggleSoundOnOff

        public static void ToogleSound()
        {
            SetSoundOn(!s_soundOn);
        }

        public static void SetSoundOn(bool enable)
        {
            // Stops everything before clearing the flag, because DoSoundAction skips all work once
            // s_soundOn is false.
            if (!enable)
                StopSoundAll();
            s_soundOn = enable;
        }

        public static bool IsSoundOn()
        {
            return s_soundOn;
        }
        #endregion

        #region SetFileName
        /// <summary>
        /// Set filename for default loading
        /// </summary>
        /// <param name="files"></param>
        public static void SetFileNames(List<string> files)
        {
            // Replaces the name mapping only; sounds already loaded stay keyed by their old
            // numeric indices.
            s_fileNamesList = files;
        }

        /// <summary>
        /// Set filename for default loading
        /// </summary>
        /// <param name="files"></param>
        public static void SetFileNames(string[] files)
        {
            s_fileNamesList = files.ToList();
        }

        public static void AddFileName(string fileName)
        {
            // Created on demand so names can be added before or without Init.
            if (s_fileNamesList == null)
            {
                s_fileNamesList = new List<string>();
            }

            s_fileNamesList.Add(fileName);
        }

        public static void SetFileName(int index, string fileName)
        {
            // An index outside the list, or a null list, throws inside the try and is swallowed,
            // so the call does nothing.
            try
            {
                s_fileNamesList[index] = fileName;

            }
            catch (Exception)
            {

            }
        }
        #endregion

        #region GetDurationTime

        public static double GetDurationTime(int soundFileIndex)
        {
            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index == -1)
                return 0;

            // Placeholders hold neither a SoundEffect nor a Song and report 0.
            if (s_sounds[index] != null)
            {
                if (s_sounds[index].SoundEffect != null)
                {
                    TimeSpan time = s_sounds[index].SoundEffect.Duration;
                    // Durations are returned in milliseconds: a 1.5 second effect gives 1500.
                    return time.TotalMilliseconds;
                }
                else if (s_sounds[index].Song != null)
                {
                    return s_sounds[index].Song.Duration.TotalMilliseconds;
                }
            }

            return 0;
        }

        public static double GetDurationTime(string soundFileName)
        {
            int fileIndex = s_fileNamesList.IndexOf(soundFileName);
            return GetDurationTime(fileIndex);
        }

        public static float GetDurationTimeF(int soundFileIndex)
        {
            // Same milliseconds value, narrowed to float.
            return (float)GetDurationTime(soundFileIndex);
        }

        public static float GetDurationTimeF(string soundFileName)
        {
            return (float)GetDurationTime(soundFileName);
        }

        #endregion

        #region GetAudioFileInfo

        public static CSound GetSoundInfo(int soundFileIndex)
        {
            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index == -1)
                return null;
            return s_sounds[index];
        }

        public static int GetSoundFileIndex(CSound si)
        {
            // Linear search by reference that returns the file index of the first match, or -1.
            for (int i = 0; i < s_sounds.Count; i++)
            {
                if (si == s_sounds[i])
                    return s_loadedSoundsIndices[i];
            }
            return -1;
        }
        #endregion

        #region List
        /// <summary>
        /// File index for each loaded or marked sound, at the same position as its CSound in
        /// s_sounds.
        /// </summary>
        static List<int> s_loadedSoundsIndices;

        /// <summary>
        /// Maps a file index to the asset name used for loading; IndexOf on it turns a name into a
        /// file index.
        /// </summary>
        internal static List<string> s_fileNamesList;

        static List<CSound> s_sounds;

        /// <summary>
        /// Background-music slots filled by PlaySound and cleared by stop and unload.
        /// </summary>
        static CSound[] s_currentBGM;
        #endregion

        #region 3D Sound

        /// <summary>
        /// Off by default; StartUp or SetSoundOn(true) must run before anything can load or play.
        /// </summary>
        static bool s_soundOn = false;
        static bool s_musicOn = false;
        internal static AudioListener[] s_listeners;
        /// <summary>
        /// Staging values written by Play3D and consumed and reset by the next SoundType play call.
        /// </summary>
        static float s_near;
        static float s_far;

        /// <summary>
        /// Set vi tri listener
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="orientation"></param>
        public static void SetListenerPos(float[] pos, float[] orientation)
        {
            // Reads three values from the start of each array into listener slot 0.
            SetListenerPos(pos, 0, orientation, 0);
        }

        /// <summary>
        /// Distance from Listener
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public static float getDistanceFromListener(Vector3 pos)
        {
            // Uses the position stored by Update; SetListenerPos calls made directly do not change
            // s_listenerPos.
            Vector3 listenerPos = Vector3.Zero;
            listenerPos.X = s_listenerPos[0];
            listenerPos.Y = s_listenerPos[1];
            listenerPos.Z = s_listenerPos[2];

            Vector3 res = pos - listenerPos;
            return res.Length();
        }

        public static float getDistanceFromListener(int soundFileIndex)
        {
            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);

            // 9999 is returned as a far distance when the sound is not loaded.
            if (index == -1)
                return 9999;

            return getDistanceFromListener(s_sounds[index].GetPosition());
        }

        /// <summary>
        /// Set vi tri listener
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="posOffset"></param>
        /// <param name="orientation"></param>
        /// <param name="orientOffset"></param>
        public static void SetListenerPos(float[] pos, int posOffset, float[] orientation, int orientOffset)
        {
            // Reads three consecutive floats from each offset: posOffset 3 takes pos[3], pos[4]
            // and pos[5]; arrays shorter than offset plus three throw.
            SetListenerPos(0,
                new Vector3(pos[posOffset], pos[posOffset + 1], pos[posOffset + 2]),
                new Vector3(orientation[orientOffset], orientation[orientOffset + 1], orientation[orientOffset + 2]));
        }

        /// <summary>
        /// Set vi tri listener
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="orientation"></param>
        public static void SetListenerPos(Vector3 pos, Vector3 orientation)
        {
            SetListenerPos(0, pos, orientation);
        }

        public static void SetListenerPos(int index, Vector3 pos, Vector3 orientation)
        {
            // A missing listener is created on demand; the index must still lie within the array
            // built by Init.
            if (s_listeners[index] == null)
            {
                s_listeners[index] = new AudioListener();
            }
            s_listeners[index].Position = pos;
            s_listeners[index].Forward = orientation;
        }

        /// <summary>
        /// Set vi tri sound source
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <param name="pos"></param>
        public static void SetSourcePos(int soundFileIndex, float[] pos)
        {
            SetSourcePos(soundFileIndex, pos, 0);
        }

        public static void SetSourcePos(int soundFileIndex, float[] pos, int offset)
        {
            // Calls for sounds that are not loaded are silently ignored.
            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index == -1)
                return;
            s_sounds[index].SetPosition(ref pos, offset);
        }

        /// <summary>
        /// Set velocity sound source
        /// </summary>
        /// <param name="soundFileIndex"></param>
        /// <param name="velocity"></param>
        public static void SetSourceVelocity(int soundFileIndex, float[] velocity)
        {
            SetSourceVelocity(soundFileIndex, velocity, 0);
        }

        public static void SetSourceVelocity(int soundFileIndex, float[] velocity, int offset)
        {
            // Calls for sounds that are not loaded are silently ignored.
            int index = s_loadedSoundsIndices.IndexOf(soundFileIndex);
            if (index == -1)
                return;
            s_sounds[index].SetVelocity(ref velocity, offset);
        }
        #endregion

        #region Volumes Settings

        internal const float DEFAULT_PITCH = 0.0f;
        internal const float DEFAULT_VOLUME = 1.0f;
        internal const int DEFAULT_FADE_IN_TIME = 0;

        /// <summary>
        /// The getters below read s_volumes through these slots, while setters index by
        /// (int)SoundType, so both refer to the same slot only when the enum values match.
        /// </summary>
        internal const int SOUND_TYPE_MUSIC = 0;
        internal const int SOUND_TYPE_SFX = 1;

        internal static ResourceManager[] s_musicContentManager;
        /// <summary>
        /// Number of music slots cycled by s_musicContentChannel modulo this value.
        /// </summary>
        internal static int MAX_MUSIC_CONTENT_MANAGER = 2;
        internal static int s_musicContentChannel = 0;

        internal static ResourceManager[] s_soundContentManager;
        /// <summary>
        /// Number of effect slots; s_soundContentChannel advances after each effect load and wraps
        /// by modulo this value.
        /// </summary>
        internal static int MAX_SOUND_CONTENT_MANAGER = 4;
        internal static int s_soundContentChannel = 0;
        #endregion

        #region Get/Set

        public static bool StartedUp
        {
            get { return s_startedUp; }
        }

        static bool s_startedUp = false;
        /// <summary>
        /// The volume of the background music, range between 0.0f and 1.0f
        /// </summary>
        public static float BGMVolume
        {
            // Getter reads the stored type volume; the setter clamps to 0 to 1 through SetVolume.
            get { return s_volumes[SOUND_TYPE_MUSIC]; }
            set
            {
                SetVolume(SoundType.Music, value);
            }
        }

        /// <summary>
        /// The volume of the sound effect, range between 0.0f and 1.0f
        /// </summary>
        public static float SFXVolume
        {
            get
            {
                return s_volumes[SOUND_TYPE_SFX];
            }

            set
            {
                // Setting also applies the same value to Voice, while the getter returns only the
                // Sfx slot.
                SetVolume(SoundType.Sfx, value);
                SetVolume(SoundType.Voice, value);
            }
        }

        /// <summary>
        /// The master volume
        /// </summary>
        public static float MasterVolume
        {
            get
            {
                return s_masterVolume;
            }
            set
            {
                SetMasterVolume(value);
            }
        }

        /// <summary>
        /// Set to 1.0 by Init and changed only through SetMasterVolume.
        /// </summary>
        internal static float s_masterVolume;


        /// <summary>
        /// Sized to 10 by Init, one slot per sound type, each holding a value clamped to 0 to 1.
        /// </summary>
        internal static float[] s_volumes;
        #endregion
    }
}
