/*
 * Exercises the static CSoundManager that the shared game starts, and the WAV decoders behind it.
 * SoundManagerTests writes SoundEffect and Song assets through SoundFiles and restarts the manager
 * with a file list, under a SoundConfig put in force by ConfigScope where a test needs one. It
 * then loads, plays, fades, pans and unloads sounds and checks the resulting SoundEffectInstance,
 * MediaPlayer and listener state. The manager is static and shared across the Game collection, so
 * Dispose unloads everything and resets volumes, and tests that change config restart it before
 * the scope ends. SoundDecoderTests builds WAV bytes in memory and checks the PCM and IMA ADPCM
 * decoders sample by sample.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using WP7Lib;
using WP7Lib.IO;
using WP7Lib.Sound;
using Xunit;

namespace WP7Lib.Tests
{
    /// <summary>Job 15: CSoundManager and CSound as WP7CGame starts them (OpenAL's null device).</summary>
    [Collection("Game")]
    public class SoundManagerTests : IDisposable
    {
        /// <summary>
        /// Indexes into the file-name list, fixed by the order of the names given to SetFileNames,
        /// AddFileName or Restart.
        /// </summary>
        private const int HIT = 0, MUSIC = 1, VOICE = 2, OTHER = 3;
        private readonly TestGame m_game;
        private readonly SoundFiles m_files = new SoundFiles();

        public SoundManagerTests(GameFixture fixture)
        {
            m_game = fixture.Game;
            // All mono at 8000 Hz except the stereo music; these lengths are the durations the
            // tests expect back.
            m_files.WriteSoundEffect("snd_hit", 2000);
            m_files.WriteSoundEffect("snd_music", 3000, 2);
            m_files.WriteSoundEffect("snd_voice", 1000);
            m_files.WriteSoundEffect("snd_other", 500);
        }

        public void Dispose()
        {
            // The manager is static, so loaded sounds and changed volumes would carry into the
            // next test; the files are deleted only after everything is unloaded.
            CSoundManager.UnloadAll();
            CSoundManager.SetMasterVolume(1.0f);
            CSoundManager.SetSFXVolume(1.0f);
            CSoundManager.SetBGMVolume(1.0f);
            m_files.Dispose();
        }

        /// <summary>Restarts the manager the way WP7CGame's constructor does, under the config in force.</summary>
        private void Restart(params string[] files)
        {
            // Unloads first so nothing from the previous list survives the new Init.
            CSoundManager.UnloadAll();
            CSoundManager.Init(m_game.RM, files);
            CSoundManager.StartUp();
        }

        [Fact]
        public void GameStartsTheManagerThatLoadsPlaysAndUnloads()
        {
            Assert.True(CSoundManager.StartedUp);
            Assert.True(CSoundManager.IsSoundOn());
            // HIT, MUSIC and VOICE land at 0, 1 and 2: two names are set and one is appended.
            CSoundManager.SetFileNames(new[] { "snd_hit", "snd_music" });
            CSoundManager.AddFileName("snd_voice");
            // Marks only record what to load; LoadAllMarkedSounds loads them in one pass, and
            // marking with true gives the Music type checked below.
            CSoundManager.MarkSoundForLoading(HIT, false);
            CSoundManager.MarkSoundForLoading(MUSIC, true);
            CSoundManager.MarkSoundForLoading(VOICE, SoundType.Voice);
            CSoundManager.LoadAllMarkedSounds();

            Assert.Equal(2000.0, CSoundManager.GetDurationTime("snd_hit"));
            Assert.Equal(3000.0f, CSoundManager.GetDurationTimeF(MUSIC));
            Assert.Equal(SoundType.Voice, CSoundManager.GetSoundInfo(VOICE).Type);
            Assert.Equal(SoundType.Music, CSoundManager.GetSoundInfo(MUSIC).Type);

            CSound hit = CSoundManager.PlaySound(HIT, true);
            CSound music = CSoundManager.PlaySoundAsBG("snd_music", true);
            CSound voice = CSoundManager.PlaySound(SoundType.Voice, VOICE, true);
            // Play returns the manager's own CSound for the entry, not a new object.
            Assert.Same(CSoundManager.GetSoundInfo(HIT), hit);
            Assert.True(CSoundManager.IsPlaying("snd_hit"));
            Assert.Equal(SoundState.Playing, hit.SoundEffectInstance.State);
            Assert.True(music.IsPlaying() && voice.IsPlaying());

            CSoundManager.PauseSound(HIT);
            Assert.Equal(SoundState.Paused, hit.SoundEffectInstance.State);
            Assert.False(CSoundManager.IsPlaying(HIT));
            CSoundManager.ResumeSound("snd_hit");
            Assert.Equal(SoundState.Playing, hit.SoundEffectInstance.State);
            // a stop ends a paused sound: resuming it does not play it again
            CSoundManager.PauseSound(HIT);
            CSoundManager.StopSound(HIT);
            CSoundManager.ResumeSound(HIT);
            Assert.False(hit.IsPlaying());
            // Plays hit again so that ResumeSoundAll below has three paused sounds to bring back.
            CSoundManager.PlaySound(HIT, true);
            CSoundManager.PauseSoundAll();
            Assert.False(music.IsPlaying() || voice.IsPlaying());
            CSoundManager.ResumeSoundAll();
            Assert.True(music.IsPlaying() && voice.IsPlaying() && hit.IsPlaying());

            CSoundManager.StopMusicAll();
            Assert.False(music.IsPlaying());
            CSoundManager.StopVoiceAll();
            Assert.False(voice.IsPlaying());
            // The sound passed in is spared; every other sound effect stops.
            CSoundManager.StopSFXAll(hit);
            Assert.True(hit.IsPlaying());
            // With KeepInMemory set, StopSFXAll still stops hit and drops its instance but keeps
            // its SoundEffect loaded, which the UnloadSound below then finds and disposes.
            hit.KeepInMemory = true;
            CSoundManager.StopSFXAll();
            Assert.False(hit.IsPlaying());
            Assert.Null(hit.SoundEffectInstance);
            Assert.True(hit.KeepInMemory);

            SoundEffect effect = hit.SoundEffect;
            // Once unloaded, index HIT has no entry and play returns null rather than loading it
            // again.
            Assert.True(CSoundManager.UnloadSound("snd_hit"));
            Assert.True(effect.IsDisposed);
            Assert.Null(CSoundManager.GetSoundInfo(HIT));
            Assert.Null(CSoundManager.PlaySound(HIT));
            // Unloading by type removes only music; the voice stays.
            CSoundManager.UnloadAll(SoundType.Music);
            Assert.Null(CSoundManager.GetSoundInfo(MUSIC));
            Assert.NotNull(CSoundManager.GetSoundInfo(VOICE));
        }

        [Fact]
        public void LoadingFollowsBasePathsTypesAndConfig()
        {
            m_files.WriteSoundEffect("sfx/a", 700);
            m_files.WriteSoundEffect("vo/a", 900);
            m_files.WriteSoundEffect("sfx/b", 300);
            // Sound and music names resolve under sfx and voice names under vo; at most one music
            // stays loaded, and play may load a sound first.
            SoundConfig config = new SoundConfig { SoundPath = "sfx", VoicePath = "vo", OneMusic = true, LoadOnPlay = true };
            using (new ConfigScope(config))
            {
                // Entries 0, 1 and 2 are a, b and missing, and no file exists for the last.
                Restart("a", "b", "missing");
                Assert.True(CSoundManager.LoadSound(0));
                // Loading an entry that is already loaded still returns true.
                Assert.True(CSoundManager.LoadSound(0));
                Assert.Equal(700.0, CSoundManager.GetDurationTime(0));
                CSoundManager.UnloadSound(0);
                // Loaded as a voice, the same entry reads vo/a (900 ms) instead of sfx/a, and
                // lookup by name reaches that entry.
                Assert.True(CSoundManager.LoadSound(0, SoundType.Voice));
                Assert.Equal(900.0, CSoundManager.GetDurationTime("a"));
                // With no missing.xnb, the load fails and play returns null even with load on play
                // on.
                Assert.False(CSoundManager.LoadSound(2));
                Assert.Null(CSoundManager.PlaySound(SoundType.Sfx, 2, false));
                // a name that is not in the list
                Assert.False(CSoundManager.LoadSound("c"));
                Assert.Null(CSoundManager.PlaySound(false, "c", false));

                // one music loaded: loading another music unloads the first
                CSoundManager.UnloadAll();
                Assert.True(CSoundManager.LoadSound(0, true));
                Assert.True(CSoundManager.LoadSound(1, true));
                Assert.Null(CSoundManager.GetSoundInfo(0));
                // Music also resolves under sfx: entry 1 is sfx/b, 300 ms.
                Assert.Equal(300.0, CSoundManager.GetDurationTime(1));
                // marked earlier, a music then a sound: the music unloads its own mark first, and both load
                CSoundManager.UnloadAll();
                CSoundManager.MarkSoundForLoading(0, true);
                // Index 1 is marked as a sound, not music, so the one-music rule leaves index 0
                // loaded.
                CSoundManager.MarkSoundForLoading(1, false);
                CSoundManager.LoadAllMarkedSounds();
                Assert.Equal(700.0, CSoundManager.GetDurationTime(0));
                Assert.Equal(300.0, CSoundManager.GetDurationTime(1));

                // load on play
                CSound a = CSoundManager.PlaySound(SoundType.Sfx, 0, true);
                Assert.True(a.IsPlaying());
                Assert.Equal(700.0, CSoundManager.GetDurationTime(0));
                // The config property reads this field live, so load on play turns off at once:
                // after the unload, play finds nothing loaded and returns null.
                config.LoadOnPlay = false;
                CSoundManager.UnloadSound(a);
                Assert.Null(CSoundManager.PlaySound(SoundType.Sfx, 0, true));

                // an effect made elsewhere
                SoundEffect effect = new SoundEffect(new byte[1600], 8000, AudioChannels.Mono);
                // 1600 bytes of 16-bit mono at 8000 Hz are 800 samples, 100 ms; index 7 lies past
                // the three names, yet LoadEffect accepts it.
                Assert.True(CSoundManager.LoadEffect(7, effect));
                Assert.Equal(100.0, CSoundManager.GetDurationTime(7));
                Assert.True(CSoundManager.PlaySound(7, true).IsPlaying());
                // Restarts with a one-name list while the test config is still in force, before
                // ConfigScope restores the game's config.
                Restart("a");
            }
        }

        [Fact]
        public void VolumesAreClampedAndScaledByTypeAndMaster()
        {
            Restart("snd_hit", "snd_music");
            CSoundManager.LoadSound(HIT);
            // Out-of-range values are held to 0..1: 150 ends at 1 and -0.5 at 0.
            CSoundManager.SetSFXVolume(150);
            Assert.Equal(1.0f, CSoundManager.SFXVolume);
            CSoundManager.SetVolume(SoundType.Sfx, -0.5f);
            Assert.Equal(0.0f, CSoundManager.SFXVolume);
            // 0 + 0.75 - 0.25 = 0.5.
            CSoundManager.IncSFXVolume(0.75f);
            CSoundManager.DecSFXVolume(0.25f);
            Assert.Equal(0.5f, CSoundManager.SFXVolume);

            // The instance volume is the per-sound volume times the SFX volume: 0.8 * 0.5 = 0.4.
            CSound hit = CSoundManager.PlaySound(false, HIT, true, 0.8f);
            Assert.Equal(0.4f, hit.SoundEffectInstance.Volume, 5);
            // Setting MasterVolume through the property leaves the instance at 0.4; the next
            // Update applies it: 0.8 * 0.5 * 0.5 = 0.2.
            CSoundManager.MasterVolume = 0.5f;
            Assert.Equal(0.4f, hit.SoundEffectInstance.Volume, 5);
            CSoundManager.Update(0.016f, 0, 0, 0, 0, 0, -1);
            Assert.Equal(0.2f, hit.SoundEffectInstance.Volume, 5);
            // The per-sound 2 is held at 1. The 0.3 after SetSFXVolume(0.6) below is 1 * 0.6 *
            // 0.5, and the 0.5 here equals that 1 times the SFX volume 0.5.
            CSoundManager.SetVolume(HIT, 2.0f);
            Assert.Equal(0.5f, hit.SoundEffectInstance.Volume, 5);
            CSoundManager.SetSFXVolume(0.6f);
            Assert.Equal(0.3f, hit.SoundEffectInstance.Volume, 5);

            // a paused sound comes back at the same volume, master included
            CSoundManager.PauseSound(hit);
            CSoundManager.ResumeSound(hit);
            Assert.Equal(0.3f, hit.SoundEffectInstance.Volume, 5);

            // SetMasterVolume(100) gives 1 and SetBGMVolume(50) in a later test gives 0.5, so
            // values above 1 are taken as percentages.
            CSoundManager.SetMasterVolume(100);
            Assert.Equal(1.0f, CSoundManager.MasterVolume);
            // Music volume changes leave the SFX volume at 0.6: 0.25 + 0.5 - 0.25 = 0.5.
            CSoundManager.BGMVolume = 0.25f;
            CSoundManager.IncBGMVolume(0.5f);
            CSoundManager.DecBGMVolume(0.25f);
            Assert.Equal(0.5f, CSoundManager.BGMVolume);
            Assert.Equal(0.6f, CSoundManager.SFXVolume);
        }

        [Fact]
        public void FadesInAndOutThroughUpdateAndFadeOutEndsInStop()
        {
            Restart("snd_hit");
            CSoundManager.LoadSound(HIT);
            // A 1000 ms fade-in starts the instance at 0.001 rather than 0.
            CSound hit = CSoundManager.PlaySound(false, HIT, true, 1.0f, 1000);
            Assert.Equal(0.001f, hit.SoundEffectInstance.Volume, 5);
            // Update takes elapsed seconds first, and each step adds elapsed time over fade time:
            // 0.001 + 0.5 / 1 = 0.501. Then 0.501 + 0.6 passes 1 and is held at 1.
            CSoundManager.Update(0.5f, 0, 0, 0, 0, 0, -1);
            Assert.Equal(0.501f, hit.SoundEffectInstance.Volume, 5);
            CSoundManager.Update(0.6f, 0, 0, 0, 0, 0, -1);
            Assert.Equal(1.0f, hit.SoundEffectInstance.Volume, 5);

            // A fading Stop returns false and keeps playing while the volume falls at the same
            // rate: 1 - 0.25 = 0.75. The 0.8 s step takes it past 0, which stops the sound and
            // drops its instance.
            Assert.False(hit.Stop(1000));
            Assert.True(hit.IsPlaying());
            CSoundManager.Update(0.25f, 0, 0, 0, 0, 0, -1);
            Assert.Equal(0.75f, hit.SoundEffectInstance.Volume, 5);
            CSoundManager.Update(0.8f, 0, 0, 0, 0, 0, -1);
            Assert.False(hit.IsPlaying());
            Assert.Null(hit.SoundEffectInstance);

            // a fade cut short by a plain stop does not carry over to the next play
            CSoundManager.PlaySound(HIT, true);
            CSoundManager.StopSound(HIT, 1000);
            // The plain stop clears the pending fade-out, so after replaying, a 2 s Update leaves
            // the sound playing at full volume.
            CSoundManager.StopSound(HIT);
            CSoundManager.PlaySound(HIT, true);
            CSoundManager.Update(2.0f, 0, 0, 0, 0, 0, -1);
            Assert.True(hit.IsPlaying());
            Assert.Equal(1.0f, hit.SoundEffectInstance.Volume, 5);
        }

        [Fact]
        public void MusicTakesFreeSlotsUpToMaxMusicPlaying()
        {
            // Two music slots instead of the default 1.
            using (new ConfigScope(new SoundConfig { MaxMusic = 2 }))
            {
                Restart("snd_music", "snd_hit", "snd_other");
                for (int i = 0; i < 3; i++)
                {
                    CSoundManager.LoadSound(i, true);
                }
                CSound first = CSoundManager.PlaySoundAsBG(0, true);
                CSound second = CSoundManager.PlaySoundAsBG(1, true);
                CSound third = CSoundManager.PlaySoundAsBG(2, true);
                // A third music still plays when both slots are taken; it just holds no slot.
                Assert.True(first.IsPlaying() && second.IsPlaying() && third.IsPlaying());

                // 50 is read as 0.5 and reaches only the two slot holders; the third stays at 1.
                CSoundManager.SetBGMVolume(50);
                Assert.Equal(0.5f, first.SoundEffectInstance.Volume, 5);
                Assert.Equal(0.5f, second.SoundEffectInstance.Volume, 5);
                Assert.Equal(1.0f, third.SoundEffectInstance.Volume, 5);

                // stopping a music frees its slot for the next
                CSoundManager.StopSound(first);
                CSoundManager.StopSound(third);
                // Stopping first and third frees first's slot, so replaying snd_other (the third)
                // takes it and now follows BGM volume along with second.
                CSoundManager.PlaySoundAsBG("snd_other", true);
                CSoundManager.SetBGMVolume(0.2f);
                Assert.Equal(0.2f, second.SoundEffectInstance.Volume, 5);
                Assert.Equal(0.2f, third.SoundEffectInstance.Volume, 5);
                // Empties the list before the scope restores the game's config.
                Restart();
            }
        }

        [Fact]
        public void MusicThatEndedOrWasUnloadedLeavesItsSlotAndPausedMusicKeepsIt()
        {
            // 100 ms, short enough to end on its own within the wait below.
            m_files.WriteSoundEffect("snd_jingle", 100);
            Restart("snd_jingle", "snd_music");
            CSoundManager.LoadSound(0, true);
            CSoundManager.LoadSound(1, true);
            // Not looped; the loop polls every 20 ms for up to 2 s until it ends.
            CSound jingle = CSoundManager.PlaySoundAsBG(0, false);
            for (int i = 0; i < 100 && jingle.IsPlaying(); i++)
            {
                System.Threading.Thread.Sleep(20);
            }
            Assert.False(jingle.IsPlaying());
            // This uses the game's own config. The ended jingle has given up its slot, so this
            // music takes it and follows BGM volume.
            CSoundManager.PlaySoundAsBG(1, true);
            CSoundManager.SetBGMVolume(0.35f);
            Assert.Equal(0.35f, CSoundManager.GetSoundInfo(1).SoundEffectInstance.Volume, 5);

            // Paused music keeps its slot, so the looping jingle played now gets none and stays at
            // 0.35 when BGM volume changes to 0.5.
            CSoundManager.PauseSound(1);
            CSoundManager.PlaySoundAsBG(0, true);
            CSoundManager.SetBGMVolume(0.5f);
            Assert.Equal(0.35f, jingle.SoundEffectInstance.Volume, 5);
            CSoundManager.StopSound(0);
            // Stopping the jingle and unloading the paused music free the slot, so the jingle's
            // next play takes it and follows the 0.2.
            CSoundManager.UnloadSound(1);
            CSoundManager.PlaySoundAsBG(0, true);
            CSoundManager.SetBGMVolume(0.2f);
            Assert.Equal(0.2f, jingle.SoundEffectInstance.Volume, 5);
        }

        [Fact]
        public void SoundOffStopsAllAndRefusesToPlayUntilOn()
        {
            Restart("snd_hit", "snd_music");
            CSoundManager.LoadSound(HIT);
            CSoundManager.LoadSound(MUSIC, true);
            CSound hit = CSoundManager.PlaySound(HIT, true);
            CSound music = CSoundManager.PlaySoundAsBG(MUSIC, true);

            // Turning sound off stops every playing sound, music included, and play then returns
            // null.
            CSoundManager.ToogleSound();
            Assert.False(CSoundManager.IsSoundOn());
            Assert.False(hit.IsPlaying() || music.IsPlaying());
            Assert.Null(CSoundManager.PlaySound(HIT, true));
            Assert.False(CSoundManager.LoadSound(OTHER));

            CSoundManager.SetSoundOn(true);
            // Once sound is back on, the entry is still loaded, so play returns the same CSound.
            Assert.Same(hit, CSoundManager.PlaySound(HIT, true));
            Assert.True(hit.IsPlaying());
        }

        [Fact]
        public void PitchPanAnd3DPositionsReachTheInstance()
        {
            Restart("snd_hit");
            CSoundManager.LoadSound(HIT);
            // The last argument, 0.5, is the pitch the instance starts with.
            CSound hit = CSoundManager.PlaySound(false, HIT, true, 1.0f, 0, null, 0.5f);
            Assert.Equal(0.5f, hit.SoundEffectInstance.Pitch, 5);
            // Pitch 2 is held at 1.
            CSoundManager.SetPitch(HIT, 2.0f);
            Assert.Equal(1.0f, hit.SoundEffectInstance.Pitch, 5);
            CSoundManager.SetPan("snd_hit", -0.5f);
            Assert.Equal(-0.5f, hit.SoundEffectInstance.Pan, 5);
            CSoundManager.StopSound(hit);

            // a source 3 units right of the listener, heard within 10 units: its emitter sits at 2 * 3 / 10
            CSoundManager.SetSourcePos(HIT, new float[] { 3, 0, 0 });
            // Positions and velocities are x, y, z arrays; Play3D makes is3DSound true and starts
            // playback.
            CSoundManager.SetSourceVelocity(HIT, new float[] { 0, 1, 0 });
            CSoundManager.Play3D(HIT, true, 0, 10);
            Assert.True(hit.is3DSound() && hit.IsPlaying());
            // The arguments after the elapsed time place listener 0 at 1,0,0 facing 0,0,-1, as the
            // checks below show. The source sits 2 units to its right, and its emitter ends 0.4
            // right of the listener, at 1.4; getDistanceFromListener reports that 0.4.
            CSoundManager.Update(0.016f, 1, 0, 0, 0, 0, -1);
            Assert.Equal(new Vector3(1.4f, 0, 0), hit.GetPosition());
            Assert.Equal(0.4f, CSoundManager.getDistanceFromListener(HIT), 5);
            Assert.Equal(new Vector3(1, 0, 0), CSoundManager.s_listeners[0].Position);
            Assert.Equal(new Vector3(0, 0, -1), CSoundManager.s_listeners[0].Forward);
            // a source right at the listener sits there
            CSoundManager.SetSourcePos(HIT, new float[] { 1, 0, 0 });
            // The emitter follows SetSourcePos without an Update; a source at the listener's
            // position gets its emitter right there.
            Assert.Equal(new Vector3(1, 0, 0), hit.GetPosition());
        }

        [Fact]
        public void MusicPlaysThroughMediaPlayerWhenConfigured()
        {
            m_files.WriteSong("snd_song", 1000);
            // With MediaPlayer music on, loading as music reads the .xnb as a Song and leaves
            // SoundEffect null.
            using (new ConfigScope(new SoundConfig { MediaPlayer = true }))
            {
                Restart("snd_song", "snd_hit");
                Assert.True(CSoundManager.LoadSound(0, true));
                CSound song = CSoundManager.GetSoundInfo(0);
                Assert.NotNull(song.Song);
                Assert.Null(song.SoundEffect);
                // The duration comes from the Song asset's 1000 ms and is compared to whole
                // milliseconds.
                Assert.Equal(1000.0, CSoundManager.GetDurationTime(0), 0);

                // Looped background music puts this song on MediaPlayer's queue with repeat on,
                // and BGM volume is sent to MediaPlayer.Volume.
                CSoundManager.PlaySoundAsBG(0, true);
                Assert.True(song.IsPlaying());
                Assert.Same(song.Song, MediaPlayer.Queue.ActiveSong);
                Assert.True(MediaPlayer.IsRepeating);
                CSoundManager.SetBGMVolume(0.5f);
                Assert.Equal(0.5f, MediaPlayer.Volume, 5);

                // Pause, resume and stop map onto MediaPlayer's own states; unloading disposes the
                // Song.
                CSoundManager.PauseSound(0);
                Assert.Equal(MediaState.Paused, MediaPlayer.State);
                CSoundManager.ResumeSound(0);
                Assert.Equal(MediaState.Playing, MediaPlayer.State);
                CSoundManager.StopSound(0);
                Assert.Equal(MediaState.Stopped, MediaPlayer.State);
                Assert.False(song.IsPlaying());
                CSoundManager.UnloadSound(0);
                Assert.True(song.Song.IsDisposed);
            }
        }

        [Fact]
        public void GameExitShutsTheManagerDown()
        {
            Restart("snd_hit");
            CSoundManager.LoadSound(HIT);
            CSound hit = CSoundManager.PlaySound(HIT, true);
            // OnExiting is protected on Game, so it is called through reflection with the game as
            // sender.
            MethodInfo onExiting = typeof(Game).GetMethod("OnExiting", BindingFlags.NonPublic | BindingFlags.Instance);
            onExiting.Invoke(m_game, new object[] { m_game, EventArgs.Empty });

            // Shutdown stops playing sounds, drops every entry and disposes the loaded effects.
            Assert.False(CSoundManager.StartedUp);
            Assert.Null(CSoundManager.GetSoundInfo(HIT));
            Assert.False(hit.IsPlaying());
            Assert.True(hit.SoundEffect.IsDisposed);
            // Starts the manager again so later tests in the collection find it started.
            CSoundManager.StartUp();
        }
    }
}

namespace WP7Lib.Tests
{
    /// <summary>Job 16: WAV files (PCM, IMA ADPCM) read through a stream become SoundEffects.</summary>
    [Collection("Game")]
    public class SoundDecoderTests
    {
        /// <summary>
        /// Every test WAV is 8000 Hz, so 8 frames last 1 ms.
        /// </summary>
        private const int RATE = 8000;

        // One mono IMA ADPCM block: preamble sample 1000, step index 10 (step 19), then codes 7 0 F 4 3 8 2 1
        // (low nibble first). By hand, diff = step/8 (+ step if bit 4, + step/2 if bit 2, + step/4 if bit 1),
        // bit 8 the sign, then the index moves by -1 -1 -1 -1 2 4 6 8 and the step is looked up again:
        //   7: 2+19+9+4 = 34   -> 1034, index 18 (41)   0: 5        -> 1039, index 17 (37)
        //   F: 4+37+18+9 = 68  -> 971,  index 25 (80)   4: 10+80    -> 1061, index 27 (97)
        //   3: 12+48+24 = 84   -> 1145, index 26 (88)   8: 11 down  -> 1134, index 25 (80)
        //   2: 10+40 = 50      -> 1184, index 24 (73)   1: 9+18     -> 1211, index 23
        private static readonly byte[] s_monoBlock = { 0xE8, 0x03, 10, 0, 0x07, 0x4F, 0x83, 0x12 };
        /// <summary>
        /// The preamble sample comes first, then one per code: an 8-byte mono block holds 1 + 4 * 2
        /// = 9 samples.
        /// </summary>
        private static readonly short[] s_monoSamples = { 1000, 1034, 1039, 971, 1061, 1145, 1134, 1184, 1211 };

        // Stereo block: left as above; right starts at 32700 with index 88 (step 32767), codes 7 F 8 F 0 0 0 0:
        //   7: 4095+32767+16383+8191 = 61436 -> clamped 32767     F: -61436 -> -28669
        //   8: -4095 -> -32764, index 87 (29794)                  F: 3724+29794+14897+7448 -> clamped -32768, index 88
        //   0: +4095 -> -28673, 87    0: +3724 -> -24949, 86 (27086)    0: +3385 -> -21564, 85 (24623)    0: +3077 -> -18487
        private static readonly byte[] s_stereoBlock =
            { 0xE8, 0x03, 10, 0, 0xBC, 0x7F, 88, 0, 0x07, 0x4F, 0x83, 0x12, 0xF7, 0xF8, 0x00, 0x00 };
        /// <summary>
        /// The block holds a 4-byte header for each channel, left then right (0xBC, 0x7F is 32700),
        /// then 4 code bytes for each channel in turn; the first right sample is its preamble.
        /// </summary>
        private static readonly short[] s_rightSamples = { 32700, 32767, -28669, -32764, -32768, -28673, -24949, -21564, -18487 };

        /// <summary>
        /// Steps of 100 from -20000. The short cast wraps past 32767, so Ramp(300, 2) ends at 599 *
        /// 100 - 20000 = 39900, stored as -25636.
        /// </summary>
        private static short[] Ramp(int count, int channels)
        {
            short[] samples = new short[count * channels];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = (short)(i * 100 - 20000);
            }
            return samples;
        }

        private static CStreamReader Reader(byte[] wav)
        {
            CStreamReader reader = new CStreamReader();
            reader.SetStream(new MemoryStream(wav), CStreamReader.NO_CACHE, 0);
            return reader;
        }

        /// <summary>Decodes a whole file as CSoundDecoderMSWAV.LoadSound does and returns the 16-bit samples.</summary>
        private static short[] Decode(byte[] wav)
        {
            CStreamReader reader = Reader(wav);
            RiffHeader rh = RiffHeader.FromFile(reader);
            FormatHeader fh = FormatHeader.FromFile(reader);
            // Tag 1 picks the PCM decoder and any other tag the ADPCM one; these tests write only
            // 1 and 0x11.
            CSoundDecoder decoder = fh.compressionCode == 1
                ? (CSoundDecoder)new CSoundDecoderPCM(reader, ref rh, ref fh)
                : new CSoundDecoderADPCM(reader, ref rh, ref fh);
            // One buffer of GetPCMSize bytes filled by a single Decode call over every effective
            // sample, so the two sizes must agree.
            byte[] pcm = new byte[decoder.GetPCMSize()];
            decoder.Decode(pcm, decoder.GetNumSamplesPerDecode(decoder.GetNbEffectiveSamples()), false);
            short[] samples = new short[pcm.Length / 2];
            // Bytes back to shorts in host order, the reverse of PcmWav.
            Buffer.BlockCopy(pcm, 0, samples, 0, pcm.Length);
            return samples;
        }

        private static short[] Stereo(short[] left, short[] right)
        {
            // Interleaves left then right, the layout of 16-bit stereo PCM.
            short[] both = new short[left.Length * 2];
            for (int i = 0; i < left.Length; i++)
            {
                both[2 * i] = left[i];
                both[2 * i + 1] = right[i];
            }
            return both;
        }

        [Fact]
        public void WavFilesInContentBecomeSoundEffects()
        {
            // 400 mono samples: 800 data bytes, 50 ms at 8000 Hz.
            byte[] pcm = SoundFiles.PcmWav(Ramp(400, 1), 1, RATE);
            byte[] adpcm = SoundFiles.AdpcmWav(s_stereoBlock, 2, RATE, 16, 9, 9);
            // Both WAVs follow 16 bytes of padding, so LoadSound must start where it is told: 16
            // for the PCM file, 16 + pcm.Length for the ADPCM one.
            byte[] pack = new byte[16 + pcm.Length + adpcm.Length];
            pcm.CopyTo(pack, 16);
            adpcm.CopyTo(pack, 16 + pcm.Length);
            using (SoundFiles files = new SoundFiles())
            {
                files.Write("snd_pack.bin", pack);
                CReadFile file = new CReadFile("snd_pack.bin");
                int bytes;
                SoundEffect effect = new CSoundDecoderMSWAV().LoadSound(file, 16, out bytes);
                Assert.Equal(800, bytes);
                Assert.Equal(TimeSpan.FromMilliseconds(50), effect.Duration);

                // The stereo ADPCM block gives 9 frames: 9 * 2 channels * 2 bytes = 36 bytes, and
                // 9 / 8000 s = 1.125 ms.
                effect = new CSoundDecoderMSWAV().LoadSound(file, (uint)(16 + pcm.Length), out bytes);
                Assert.Equal(36, bytes);
                Assert.Equal(1.125, effect.Duration.TotalMilliseconds, 3);
                // The effect still plays, looped, after the file is released.
                file.Release();

                SoundEffectInstance instance = effect.CreateInstance();
                instance.IsLooped = true;
                instance.Play();
                Assert.Equal(SoundState.Playing, instance.State);
                instance.Dispose();
            }
        }

        [Fact]
        public void PcmDecodesTheRampAndForcedStereoDoublesEachSample()
        {
            // 300 frames each; the stereo ramp wraps past 32767, as Ramp shows.
            short[] mono = Ramp(300, 1);
            short[] stereo = Ramp(300, 2);
            Assert.Equal(mono, Decode(SoundFiles.PcmWav(mono, 1, RATE)));
            Assert.Equal(stereo, Decode(SoundFiles.PcmWav(stereo, 2, RATE)));

            using (new ConfigScope(new SoundConfig { ForceStereo = true }))
            {
                // Forced stereo copies each mono sample to both channels, and stereo input passes
                // through unchanged.
                Assert.Equal(Stereo(mono, mono), Decode(SoundFiles.PcmWav(mono, 1, RATE)));
                Assert.Equal(stereo, Decode(SoundFiles.PcmWav(stereo, 2, RATE)));

                int bytes;
                SoundEffect effect = new CSoundDecoderMSWAV().LoadSound(Reader(SoundFiles.PcmWav(mono, 1, RATE)), 0, out bytes);
                // 300 mono samples doubled to stereo give 300 * 2 * 2 = 1200 bytes, while the
                // duration stays 300 / 8000 s = 37.5 ms.
                Assert.Equal(1200, bytes);
                Assert.Equal(TimeSpan.FromMilliseconds(37.5), effect.Duration);
            }
        }

        [Fact]
        public void AdpcmBlocksDecodeToTheSamplesWorkedOutByHand()
        {
            // Block aligns 8 (mono) and 16 (stereo) both hold 9 samples per channel, matching the
            // fact count 9.
            Assert.Equal(s_monoSamples, Decode(SoundFiles.AdpcmWav(s_monoBlock, 1, RATE, 8, 9, 9)));
            Assert.Equal(Stereo(s_monoSamples, s_rightSamples), Decode(SoundFiles.AdpcmWav(s_stereoBlock, 2, RATE, 16, 9, 9)));

            // a last block that is only partly used is decoded too
            byte[] twoBlocks = new byte[16];
            s_monoBlock.CopyTo(twoBlocks, 0);
            s_monoBlock.CopyTo(twoBlocks, 8);
            // The fact count 12 covers 9 samples of the first block and 3 of the second, yet
            // decoded[9..] must equal all 9 samples, so the second block comes out whole.
            short[] decoded = Decode(SoundFiles.AdpcmWav(twoBlocks, 1, RATE, 8, 9, 12));
            Assert.Equal(s_monoSamples, decoded[9..]);

            // blocks of 12 bytes, which do not divide the 4096-byte read buffer: the last decodes as the first
            byte[] blocks = new byte[12 * 400];
            for (int i = 0; i < 400; i++)
            {
                s_monoBlock.CopyTo(blocks, 12 * i);
            }
            // Each 12-byte block is the 8-byte one plus four zero bytes of code 0, giving 1 + 8 *
            // 2 = 17 samples. The 400 blocks fill 4800 bytes, and 4096 / 12 leaves a block split
            // across two reads; every block restarts from the same preamble, so first and last
            // decode alike.
            decoded = Decode(SoundFiles.AdpcmWav(blocks, 1, RATE, 12, 17, 17 * 400));
            Assert.Equal(decoded[..17], decoded[(17 * 399)..]);

            using (new ConfigScope(new SoundConfig { ForceStereo = true }))
            {
                byte[] wav = SoundFiles.AdpcmWav(s_monoBlock, 1, RATE, 8, 9, 9);
                // Mono ADPCM forced to stereo puts each decoded sample on both channels: 36 bytes
                // for 9 frames, duration unchanged at 1.125 ms.
                Assert.Equal(Stereo(s_monoSamples, s_monoSamples), Decode(wav));
                int bytes;
                SoundEffect effect = new CSoundDecoderMSWAV().LoadSound(Reader(wav), 0, out bytes);
                Assert.Equal(36, bytes);
                Assert.Equal(1.125, effect.Duration.TotalMilliseconds, 3);
            }
        }
    }
}
