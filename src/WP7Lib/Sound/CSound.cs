using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using WP7Lib.Util;

//!  CSound class. 
/*!
  Create a sound to load in memory.
*/

namespace WP7Lib.Sound
{
    /// <summary>
    /// Wraps one sound: a SoundEffect played through its own SoundEffectInstance, or a Song played
    /// through the shared MediaPlayer. Whenever Song is non-null every call goes to MediaPlayer, so
    /// the Song paths act on whatever the player is doing, not only on this sound.
    /// </summary>
    public class CSound: IDisposable
    {
        /// <summary>
        /// No flags
        /// </summary>
        internal const int FLAG_NONE = 0;
        /// <summary>
        /// Sound in loop
        /// </summary>
        internal const int FLAG_LOOP = 1;
        /// <summary>
        /// Position Update 3D
        /// </summary>
        internal const int FLAG_UPDATE_3D = 2;
        /// <summary>
        /// Actually in use for a sound
        /// </summary>
        internal const int FLAG_USED = 4;
        /// <summary>
        /// Keep this sound after a scene change (no release)
        /// </summary>
        internal const int FLAG_KEEP_IN_MEMORY =8;
        /// <summary>
        /// Raw sound data.
        /// </summary>
        public readonly SoundEffect SoundEffect;
        /// <summary>
        /// Raw music data
        /// </summary>
        
        public readonly Song          Song;
        /// <summary>
        /// The type of the sound; FX or Music
        /// </summary>
        public readonly SoundType Type;
        /// <summary>
        /// The actual SoundInstance for XNA-Related calls
        /// </summary>
        private SoundEffectInstance m_soundEffectInstance;
        /// <summary>
        /// SoundEffectInstance for game logic related calls like Stop, SetPosition, ...
        /// </summary>
        public SoundEffectInstance SoundEffectInstance
        {
            get
            {
                return m_soundEffectInstance;
            }
            set
            {
                m_soundEffectInstance = value;
            }
        }
        
        /// <summary>
        /// Unique identifier of the sound (used in SoundManager)
        /// </summary>
        public readonly Int32         SoundID;
        /// <summary>
        /// Let the actual sound's volume. (Only when "Update" is called)
        /// </summary>
        private float                 m_volume;
        /// <summary>
        /// Flags of the sound, like: _LOOP, _USED, _UPDATE_3D, _KEEP_IN_MEMORY
        /// </summary>
        private Int32                 m_flags;
        /// <summary>
        /// Fading flag. Can be NONE (0,end), UP (1), or DOWN (-1,pop)
        /// </summary>
        private Int32                 m_fading;
        /// <summary>
        /// Fading time since the beginning of the fade
        /// </summary>
        private Int32                 m_fadeTimeCurrent;
        /// <summary>
        /// Total amount of the fading time
        /// </summary>
        private Int32                 m_fadeTimeTotal;
        /// <summary>
        /// Status of the sound (Playing, Stopped, Paused)
        /// </summary>
        private SoundStatus m_status;
        /// <summary>
        /// Emitter for this sound
        /// </summary>
        private AudioEmitter m_emitter;
        /// <summary>
        /// Near distance where the sound is at max volume
        /// </summary>
        public float m_near;
        /// <summary>
        /// Far distance where sound is at min volume
        /// </summary>
        public float m_far=1f;

        /// <summary>
        /// Last Position of the sound
        /// </summary>
        private Vector3 m_currentPos = Vector3.Zero;

        /// <summary>
        /// Last Position of the ear (listener)
        /// </summary>
        private Vector3 m_listenerPos = Vector3.Zero;
        /// <summary>
        /// Is a 3D Sound or not (no Music)
        /// </summary>
        private bool m_is3DSound=false;
        /// <summary>
        /// Is a 3D Sound or not (no Music)
        /// </summary>
        public bool is3DSound()
        {
            return m_is3DSound;
        }
        /// <summary>
        /// FLAG_USED is cleared by Stop together with every other flag except FLAG_KEEP_IN_MEMORY.
        /// </summary>
        public bool IsSoundUsed
        {
            get {return((m_flags & FLAG_USED) != 0);}
            set {WP7Lib.Util.Flags.SetFlag(ref m_flags,FLAG_USED, value);}
        }	
        public bool KeepInMemory
        {
            get{return((m_flags & FLAG_KEEP_IN_MEMORY) != 0);}
            set { WP7Lib.Util.Flags.SetFlag(ref m_flags, FLAG_KEEP_IN_MEMORY, value); }
        }		

        public CSound(SoundEffect se, Song song, int soundId, bool isMusic)
            : this(se,song,soundId,isMusic ? SoundType.Music : SoundType.Sfx)
        {
        }

        public CSound(SoundEffect se, Song song, int soundId, SoundType type)
        {
            // No instance is created here. SetLoop creates it on the first Play or Update(bool,
            // ref float), so SetPitch and SetPan calls made before that are dropped.
            SoundEffect = se;
            Song = song;
            Type = type;
            SoundID = soundId;
            m_flags = FLAG_NONE;
            m_status = SoundStatus.Stopped;
            m_soundEffectInstance = null;
            m_fading = 0;
            m_fadeTimeCurrent = 0;
            m_fadeTimeTotal = 0;
        }
        /// <summary>
        /// Set the looping flag (real update)
        /// </summary>
        /// <param name="loop">Play a continu loop</param>
        private void SetLoop(bool loop)
        {
            if (Song != null)
            {
                // MediaPlayer.IsRepeating is global, so this also sets repeat for any song the
                // player is running.
                MediaPlayer.IsRepeating = loop;
            }
            else
            {
                if (m_soundEffectInstance != null && m_soundEffectInstance.IsLooped != loop)
                {
                    try
                    {
                        m_soundEffectInstance.IsLooped = loop;
                    }
                    catch
                    {
                        //this will happen when suspended is forced,
                        //this is due to SoundEffectInstance being disposed because of the forced suspend and resume.
                        //this occours because it can be played and paused forever, this only happens when a manually/Badly suspend is forced
                        ReleaseSEI();
                    }
                }

                // Reached with null when no instance existed yet or the catch above released it.
                // SoundEffect must be non-null whenever Song is null, or CreateInstance cannot be
                // called.
                if (m_soundEffectInstance == null)
                {
                    m_soundEffectInstance = this.SoundEffect.CreateInstance();
                    m_soundEffectInstance.IsLooped = loop;
                }

            }
            // Recorded so Resume can reapply the looping state.
            Flags.SetFlag(ref m_flags, FLAG_LOOP, loop);
        }
        /// <summary>
        /// Update the volume where the current master volume is applied
        /// </summary>
        /// <param name="volume">Volume between [0.0, 1.0]</param>
        public void SetVolume(float volume)
        {
            // m_volume keeps the caller's relative volume. What is sent out is that value times
            // the master volume and the fade factor (see GetAbsoluteVolume).
            m_volume = volume;
            volume = GetAbsoluteVolume();
            if (Song != null)
            {
                // MediaPlayer.Volume is global. It is written only when it changes, since Update
                // calls this every frame.
                if (MediaPlayer.Volume != volume)
                    MediaPlayer.Volume = volume;
            }
            else if (m_soundEffectInstance != null)
            {
                m_soundEffectInstance.Volume = volume;
            }
        }
        /// <summary>
        /// Changes the pitch of this sound
        /// </summary>
        /// <param name="value">Pitch between [0.0, 1.0]</param>
        public void SetPitch(float value)
        {
            if (m_soundEffectInstance != null)
            {
                // Negative values are clamped to 0 here, so this can only keep or raise the pitch.
                if (value > 1.0f)
                    value = 1.0f;
                if (value < 0.0f)
                    value = 0.0f;
                m_soundEffectInstance.Pitch = value;
            }
        }
        /// <summary>
        /// Set the pan value of a stereo sound
        /// </summary>
        /// <param name="value">Value between [-1.0f, 0.0f] for left, and [0.0f,1.0f] for right</param>
        public void SetPan(float value)
        {
            if (m_soundEffectInstance!= null)
            {
                m_soundEffectInstance.Pan =value;
            }
        }
        /// <summary>
        /// Updates the volume and looping of the game.
        /// </summary>
        /// <param name="loop">Program a continuous loop</param>
        /// <param name="volume">Value of the actual sound's volume</param>
        public void Update(bool loop, ref float volume)
        {
            // SetLoop must run first: it creates the instance that SetVolume then writes to.
            SetLoop(loop);
            SetVolume(volume);
        }
        /// <summary>
        /// Start the sound (Play)
        /// </summary>
        /// <param name="loop">Do a continuous loop</param>
        /// <param name="volume">Volume</param>
        public void Play(bool loop, float volume)
        {
            Play(loop, volume, 0);
        }
        
        /// <summary>
        /// Start the sound (Play)
        /// </summary>
        /// <param name="loop">Do a continuous loop</param>
        /// <param name="volume">Volume</param>
        /// <param name="fadeInTime">The time spent for a quasi-fade in</param>
        public void Play(bool loop, float volume,Int32 fadeInTime)
        {
            // A sound already playing is left untouched. Its loop, volume and fade arguments are
            // ignored and it is not restarted.
            if (IsPlaying())
                return;
            m_fading = 0;
            if (fadeInTime > 0)
            {
                m_fading = 1;
                // The fade starts at 1 ms. E.g. fadeInTime 500 gives a first volume factor of
                // 1/500, which rises as Update adds elapsed milliseconds.
                m_fadeTimeCurrent = 1;
                m_fadeTimeTotal = fadeInTime;
            }

            // Clamped to [0, 1] before it is stored as m_volume.
            MathEx.Clamp(ref volume, 0.0f, 1.0f);
            Update(loop, ref volume);
            if (m_soundEffectInstance != null)
            {
                //If the sound is played for the first time
                //we apply the 3d parameters of the sound
                if ((m_flags & CSound.FLAG_UPDATE_3D) != 0)
                {
                    // Only instances flagged m_is3DSound here get Apply3D from Update. These are
                    // the ones that had a position or velocity set before their first Play, so a
                    // sound positioned only after Play is not made 3D by Update.
                    m_soundEffectInstance.Apply3D(CSoundManager.s_listeners, m_emitter);
                    m_flags &= ~CSound.FLAG_UPDATE_3D;
                    m_is3DSound = true;
                }
                m_soundEffectInstance.Play();
                m_status = SoundStatus.Playing;
            }
            else if (Song != null)
            {
                MediaPlayer.Play(this.Song);
                m_status = SoundStatus.Playing;
            }
        }
        /// <summary>
        /// Stop the sound (frees the sound emitter, SoundEffectInstance, ...)
        /// </summary>
        public bool Stop()
        {
            return Stop(0);
        }
        /// <summary>
        /// Stop the sound (frees the sound emitter, SoundEffectInstance, ...)
        /// </summary>
        public bool Stop(Int32 fadeOutTime)
        {
            // With a fade time nothing is stopped yet: false is returned, and Update counts the
            // fade down and calls Stop() when it reaches 0. true means the sound was stopped at
            // once.
            if (fadeOutTime > 0)
            {
                m_fading = -1;
                m_fadeTimeCurrent = fadeOutTime;
                m_fadeTimeTotal = fadeOutTime;
                return false;
            }
            else if (Song != null)
            {
                MediaPlayer.Stop();
            }
            else if (m_soundEffectInstance != null)
            {
                // An instance that already ended on its own is kept, not disposed, and SetLoop
                // reuses it on the next Play.
                if (m_soundEffectInstance.State != SoundState.Stopped)
                {
                    m_soundEffectInstance.Stop();
                    m_soundEffectInstance.Dispose();
                    GC.SuppressFinalize(m_soundEffectInstance);
                    m_soundEffectInstance = null;
                    if (m_emitter != null)
                    {
                        // The emitter is dropped, so the next SetPosition or SetVelocity starts a
                        // fresh one.
                        m_emitter.Position = Vector3.Zero;
                        m_emitter = null;
                    }
                    // Clears every flag except FLAG_KEEP_IN_MEMORY, including FLAG_USED and
                    // FLAG_LOOP.
                    m_flags &= FLAG_KEEP_IN_MEMORY;
                    m_is3DSound = false;
                }
            }
            // Status becomes Stopped even when there was nothing to stop.
            m_status = SoundStatus.Stopped;
            return true;
        }
        /// <summary>
        /// Pause the sound, (better than stopping it complyingly)
        /// </summary>
        public void Pause()
        {
            // For a Song this pauses the shared MediaPlayer, whatever it is playing. Status
            // becomes Paused even when no instance exists.
            if (Song != null)
            {
                MediaPlayer.Pause();
            }
            else if (m_soundEffectInstance != null)
            {
                if (m_soundEffectInstance.State == SoundState.Playing)
                {
                    m_soundEffectInstance.Pause();
                }
            }
            m_status = SoundStatus.Paused;
        }
        /// <summary>
        /// Resume from a pause (usually if another state come to call us)
        /// </summary>
        public void Resume()
        {
            if (Song != null)
            {
                bool doplay=false;
                //is another song playing,
                if (MediaPlayer.State == MediaState.Playing)
                {
                    // When another song has taken over the player, that song is stopped and this
                    // one is played again from the start rather than resumed.
                    if (MediaPlayer.Queue.ActiveSong != Song)
                    {
                        //another song is playing, stop it, start paused song.
                        doplay = true;
                        MediaPlayer.Stop();
                    }
                }
                // Loop and volume are reapplied because the player's repeat and volume are shared
                // and may have changed while this song was paused.
                Update(((m_flags & CSound.FLAG_LOOP) != 0), ref m_volume);
                if (!doplay)
                {
                    MediaPlayer.Resume();
                }
                else
                {
                    MediaPlayer.Play(Song);
                }
            }
            else
            {
                if (m_soundEffectInstance != null)
                {
                    if (m_soundEffectInstance.State == SoundState.Paused)
                    {
                        // Master volume or fade may have changed while paused, so the volume is
                        // recomputed before resuming.
                        m_soundEffectInstance.Volume = GetAbsoluteVolume();
                        m_soundEffectInstance.Resume();
                    }
                }
            }
            // Set even if nothing was resumed. IsPlaying demotes it to Stopped on its next call.
            m_status = SoundStatus.Playing;
        }
        /// <summary>
        /// Set the position of the sound (from a raw float array)
        /// </summary>
        /// <param name="pos">Float array containing the XYZ coordonnate of the sound</param>
        /// <param name="offset">Offset from the actual begin of the array (default = 0)</param>
        public void SetPosition(ref float[] pos) {SetPosition(ref pos, 0);}
        /// <summary>
        /// Set the position of the sound (from a raw float array)
        /// </summary>
        /// <param name="pos">Float array containing the XYZ coordonnate of the sound</param>
        /// <param name="offset">Offset from the actual begin of the array (default = 0)</param>
        public void SetPosition(ref float[] pos, int offset) { SetPosition(new Vector3(pos[offset + 0], pos[offset + 1], pos[offset + 2])); }
        /// <summary>
        /// Returns the emitter position, which is the rescaled point built by SetPosition rather
        /// than the value passed in. Returns Vector3.Zero when no emitter exists.
        /// </summary>
        public Vector3 GetPosition()
        {
            if (m_emitter != null)
            {
                return m_emitter.Position;
            }
            return Vector3.Zero;
        }
        /// <summary>
        /// Set the position of the sound
        /// </summary>
        /// <param name="pos">XNA Vector of the position</param>
        public void SetPosition(Vector3 pos)
        {
            if (m_emitter == null) m_emitter = new AudioEmitter();
            if (pos != m_emitter.Position)
            {
                // The emitter goes on the line from the listener to the sound, at 2 * distance /
                // m_far from the listener, so m_far maps to 2 units. E.g. listener at origin, pos
                // (10,0,0), m_far 20: distance 10, fraction 1, emitter at (1,0,0). m_far must be
                // non-zero.
                var distanceVec = pos - m_listenerPos;
                m_currentPos = pos;
                var distance = distanceVec.Length();
                var distanceFraction = 2.0f * distance / m_far; ;
                // Normalize is skipped at distance 0, leaving a zero vector so the emitter sits on
                // the listener.
                if (distance > 0) distanceVec.Normalize();
                distanceVec *= distanceFraction;
                
                m_emitter.Position = m_listenerPos+distanceVec;
                // Marks that Apply3D has to be called with the new emitter.
                m_flags |= FLAG_UPDATE_3D;
            }
        }
        /// <summary>
        /// Set the velocity of the sound (from a raw float array)
        /// </summary>
        /// <param name="pos">Float array containing the XYZ velocity coordonnate of the sound</param>
        /// <param name="offset">Offset from the actual begin of the array (default = 0)</param>
        public void SetVelocity(ref float[] velocity) {SetVelocity(ref velocity, 0);}
        /// <summary>
        /// Set the velocity of the sound (from a raw float array)
        /// </summary>
        /// <param name="pos">Float array containing the XYZ velocity coordonnate of the sound</param>
        /// <param name="offset">Offset from the actual begin of the array (default = 0)</param>
        public void SetVelocity(ref float[] velocity, int offset) { SetVelocity(new Vector3(velocity[offset+0], velocity[offset+1], velocity[offset+2]))	; }
        /// <summary>
        /// Set the velocity position of the sound
        /// </summary>
        /// <param name="pos">XNA Vector of the velocity position</param>
        public void SetVelocity(Vector3 velocity)
        {
            if (m_emitter == null) m_emitter = new AudioEmitter();
            if (m_emitter.Velocity != velocity)
            {
                m_emitter.Velocity = velocity;
                m_flags |= FLAG_UPDATE_3D;
            }
        }
        /// <summary>
        /// Update the fade status of the entire sound (pause, play, ...)
        /// </summary>
        /// <param name="dt">Last time spent since last Update of the SoundManager</param>
        /// <param name="listenerX">listener (ear) X coordonnates</param>
        /// <param name="listenerY">listener (ear) Y coordonnates</param>
        /// <param name="listenerZ">listener (ear) Z coordonnates</param>
        public void Update(float dt, float listenerX, float listenerY, float listenerZ)
        {
            // Nothing to update before the first Play or after the instance was released, unless
            // this is a Song.
            if (m_soundEffectInstance == null && Song == null)
                return;
            
            // IsPlaying also brings m_status up to date, so a sound that has ended is no longer
            // faded or updated.
            bool playing = IsPlaying();
            m_listenerPos.X = listenerX;
            m_listenerPos.Y = listenerY;
            m_listenerPos.Z = listenerZ;
            if (playing)
            {
                if (m_fading != 0)
                {
                    // dt is in seconds and the fade counters are in milliseconds. m_fading is +1
                    // to count up for a fade-in and -1 to count down for a fade-out. E.g. dt 0.016
                    // moves the counter by 16, while a dt under 1 ms moves it by 0.
                    m_fadeTimeCurrent += m_fading * ((int)(dt*1000));
                    if (m_fading > 0)
                    {
                        if (m_fadeTimeCurrent >=m_fadeTimeTotal)
                            m_fading = 0;
                    }
                    else if (m_fadeTimeCurrent <=0)
                    {
                        m_fading=0;
                        // Stop() with no fade time stops at once and sets the status to Stopped,
                        // so the block below is skipped.
                        Stop();
                    }
                }
                if (m_status == SoundStatus.Playing)
                {
                    // Reapplied every frame so fades and master volume changes take effect.
                    SetVolume(m_volume);
                    if ((m_flags & FLAG_UPDATE_3D) != 0)
                    {
                        if (m_soundEffectInstance != null)
                        {
                            if (m_is3DSound)
                            {
                                m_soundEffectInstance.Apply3D(CSoundManager.s_listeners, m_emitter);
                                m_flags &= ~FLAG_UPDATE_3D;
                            }
                        }
                    }

                    if (m_is3DSound)
                    {
                        // Recomputed every frame because the emitter position depends on the
                        // listener position just stored.
                        SetPosition(m_currentPos);
                    }
                }

            }
            

        }
        /// <summary>
        /// Allow the entire soundmanager to now if the sound is playing or not
        /// </summary>
        /// <returns>True is the sound is playing</returns>
        public bool IsPlaying()
        {
            // Demotes Playing to Stopped when the instance is gone or no longer playing. For a
            // Song it also does so when the game lost MediaPlayer control, the player stopped, or
            // another song is active. Paused is never changed here.
            if (this.m_status == SoundStatus.Playing)
            {
                if (Song != null)
                {
                    if (!MediaPlayer.GameHasControl || MediaPlayer.State != MediaState.Playing || MediaPlayer.Queue.ActiveSong != Song)
                    {
                        m_status = SoundStatus.Stopped;
                    }
                }
                else if (m_soundEffectInstance == null || m_soundEffectInstance.State != SoundState.Playing)
                {
                    m_status = SoundStatus.Stopped;
                }
            }
            return (m_status == SoundStatus.Playing);
        }
        /// <summary>
        /// True while the sound is paused (a paused music keeps its slot in the SoundManager)
        /// </summary>
        public bool IsPaused()
        {
            return (m_status == SoundStatus.Paused);
        }
        /// <summary>
        /// Give the final actual volume of the sound (micro mode volume * master volume)
        /// </summary>
        /// <returns>Absolute Volume, rather low (0.0f, 1.0f)</returns>
        public float GetAbsoluteVolume()
        {
            // E.g. m_volume 0.8, master 0.5, fade at 250 of 500 ms: 0.8 * 0.5 * 250 / 500 = 0.2.
            // m_fading is only set non-zero together with a positive total, so the division never
            // sees 0.
            float vol = m_volume * CSoundManager.s_masterVolume;
            if (this.m_fading != 0)
            {
                vol = vol * m_fadeTimeCurrent / m_fadeTimeTotal;
            }
            return vol;
        }
        /// <summary>
        /// Release the sound completly, removing it from memory
        /// </summary>
        public void Release()
        {
            // The instance is released before the SoundEffect it was created from is unloaded.
            ReleaseSong();
            ReleaseSEI();
            ReleaseSE();
        }

        /// <summary>
        /// Stops only a playing instance, and skips Dispose if it is already disposed, as after the
        /// forced suspend handled in SetLoop.
        /// </summary>
        public void ReleaseSEI()
        {
            if (m_soundEffectInstance != null)
            {
                if (m_soundEffectInstance.State == SoundState.Playing)
                    m_soundEffectInstance.Stop();
                if (!m_soundEffectInstance.IsDisposed)
                    m_soundEffectInstance.Dispose();
                m_soundEffectInstance = null;
            }
        }
        private void ReleaseSE()
        {
            if (SoundEffect != null)
            {
                // Music-typed effects are unloaded through the music content managers and others
                // through the sound ones. Every manager of that kind is asked.
                if (Type == SoundType.Music)
                {
                    for (int i = 0; i < CSoundManager.MAX_MUSIC_CONTENT_MANAGER; i++)
                        CSoundManager.s_musicContentManager[i].Unload(SoundEffect);
                }
                else
                {
                    for (int i = 0; i < CSoundManager.MAX_SOUND_CONTENT_MANAGER; i++)
                        CSoundManager.s_soundContentManager[i].Unload(SoundEffect);
                }
            }
        }
        private void ReleaseSong()
        {
            if (Song != null)
            {
                // The player is stopped only when this song is the active one, so another song
                // keeps playing.
                if (MediaPlayer.Queue != null && MediaPlayer.Queue.ActiveSong == Song)
                    MediaPlayer.Stop();

                for (int i = 0; i < CSoundManager.MAX_MUSIC_CONTENT_MANAGER; i++)
                    CSoundManager.s_musicContentManager[i].Unload(Song);
                
            }
        }
        #region IDisposable Members

        /// <summary>
        /// Unlike Release, this neither unloads content nor stops a Song. It only drops the emitter
        /// and disposes the instance.
        /// </summary>
        public void Dispose()
        {
            if (m_emitter != null)
            {
                m_emitter = null;
            }
            if (m_soundEffectInstance != null)
            {
                m_soundEffectInstance.Dispose();
                m_soundEffectInstance = null;
            }
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
