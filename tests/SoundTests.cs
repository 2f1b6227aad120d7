using System;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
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
        private const int HIT = 0, MUSIC = 1, VOICE = 2, OTHER = 3;
        private readonly TestGame m_game;
        private readonly SoundFiles m_files = new SoundFiles();

        public SoundManagerTests(GameFixture fixture)
        {
            m_game = fixture.Game;
            m_files.WriteSoundEffect("snd_hit", 2000);
            m_files.WriteSoundEffect("snd_music", 3000, 2);
            m_files.WriteSoundEffect("snd_voice", 1000);
            m_files.WriteSoundEffect("snd_other", 500);
        }

        public void Dispose()
        {
            CSoundManager.UnloadAll();
            CSoundManager.SetMasterVolume(1.0f);
            CSoundManager.SetSFXVolume(1.0f);
            CSoundManager.SetBGMVolume(1.0f);
            m_files.Dispose();
        }

        /// <summary>Restarts the manager the way WP7CGame's constructor does, under the config in force.</summary>
        private void Restart(params string[] files)
        {
            CSoundManager.UnloadAll();
            CSoundManager.Init(m_game.RM, files);
            CSoundManager.StartUp();
        }

        [Fact]
        public void GameStartsTheManagerThatLoadsPlaysAndUnloads()
        {
            Assert.True(CSoundManager.StartedUp);
            Assert.True(CSoundManager.IsSoundOn());
            CSoundManager.SetFileNames(new[] { "snd_hit", "snd_music" });
            CSoundManager.AddFileName("snd_voice");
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
            Assert.Same(CSoundManager.GetSoundInfo(HIT), hit);
            Assert.True(CSoundManager.IsPlaying("snd_hit"));
            Assert.Equal(SoundState.Playing, hit.SoundEffectInstance.State);
            Assert.True(music.IsPlaying() && voice.IsPlaying());

            CSoundManager.PauseSound(HIT);
            Assert.Equal(SoundState.Paused, hit.SoundEffectInstance.State);
            Assert.False(CSoundManager.IsPlaying(HIT));
            CSoundManager.ResumeSound("snd_hit");
            Assert.Equal(SoundState.Playing, hit.SoundEffectInstance.State);
            CSoundManager.PauseSoundAll();
            Assert.False(music.IsPlaying() || voice.IsPlaying());
            CSoundManager.ResumeSoundAll();
            Assert.True(music.IsPlaying() && voice.IsPlaying() && hit.IsPlaying());

            CSoundManager.StopMusicAll();
            Assert.False(music.IsPlaying());
            CSoundManager.StopVoiceAll();
            Assert.False(voice.IsPlaying());
            CSoundManager.StopSFXAll(hit);
            Assert.True(hit.IsPlaying());
            CSoundManager.StopSFXAll();
            Assert.False(hit.IsPlaying());
            Assert.Null(hit.SoundEffectInstance);

            SoundEffect effect = hit.SoundEffect;
            Assert.True(CSoundManager.UnloadSound("snd_hit"));
            Assert.True(effect.IsDisposed);
            Assert.Null(CSoundManager.GetSoundInfo(HIT));
            Assert.Null(CSoundManager.PlaySound(HIT));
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
            SoundConfig config = new SoundConfig { SoundPath = "sfx", VoicePath = "vo", OneMusic = true, LoadOnPlay = true };
            using (new ConfigScope(config))
            {
                Restart("a", "b", "missing");
                Assert.True(CSoundManager.LoadSound(0));
                Assert.True(CSoundManager.LoadSound(0));
                Assert.Equal(700.0, CSoundManager.GetDurationTime(0));
                CSoundManager.UnloadSound(0);
                Assert.True(CSoundManager.LoadSound(0, SoundType.Voice));
                Assert.Equal(900.0, CSoundManager.GetDurationTime("a"));
                Assert.False(CSoundManager.LoadSound(2));
                Assert.Null(CSoundManager.PlaySound(SoundType.Sfx, 2, false));

                // one music loaded: loading another music unloads the first
                CSoundManager.UnloadAll();
                Assert.True(CSoundManager.LoadSound(0, true));
                Assert.True(CSoundManager.LoadSound(1, true));
                Assert.Null(CSoundManager.GetSoundInfo(0));
                Assert.Equal(300.0, CSoundManager.GetDurationTime(1));

                // load on play
                CSound a = CSoundManager.PlaySound(SoundType.Sfx, 0, true);
                Assert.True(a.IsPlaying());
                Assert.Equal(700.0, CSoundManager.GetDurationTime(0));
                config.LoadOnPlay = false;
                CSoundManager.UnloadSound(a);
                Assert.Null(CSoundManager.PlaySound(SoundType.Sfx, 0, true));

                // an effect made elsewhere
                SoundEffect effect = new SoundEffect(new byte[1600], 8000, AudioChannels.Mono);
                Assert.True(CSoundManager.LoadEffect(7, effect));
                Assert.Equal(100.0, CSoundManager.GetDurationTime(7));
                Assert.True(CSoundManager.PlaySound(7, true).IsPlaying());
                Restart("a");
            }
        }

        [Fact]
        public void VolumesAreClampedAndScaledByTypeAndMaster()
        {
            Restart("snd_hit", "snd_music");
            CSoundManager.LoadSound(HIT);
            CSoundManager.SetSFXVolume(150);
            Assert.Equal(1.0f, CSoundManager.SFXVolume);
            CSoundManager.SetVolume(SoundType.Sfx, -0.5f);
            Assert.Equal(0.0f, CSoundManager.SFXVolume);
            CSoundManager.IncSFXVolume(0.75f);
            CSoundManager.DecSFXVolume(0.25f);
            Assert.Equal(0.5f, CSoundManager.SFXVolume);

            CSound hit = CSoundManager.PlaySound(false, HIT, true, 0.8f);
            Assert.Equal(0.4f, hit.SoundEffectInstance.Volume, 5);
            CSoundManager.MasterVolume = 0.5f;
            Assert.Equal(0.4f, hit.SoundEffectInstance.Volume, 5);
            CSoundManager.Update(0.016f, 0, 0, 0, 0, 0, -1);
            Assert.Equal(0.2f, hit.SoundEffectInstance.Volume, 5);
            CSoundManager.SetVolume(HIT, 2.0f);
            Assert.Equal(0.5f, hit.SoundEffectInstance.Volume, 5);
            CSoundManager.SetSFXVolume(0.6f);
            Assert.Equal(0.3f, hit.SoundEffectInstance.Volume, 5);

            // a paused sound comes back at the same volume, master included
            CSoundManager.PauseSound(hit);
            CSoundManager.ResumeSound(hit);
            Assert.Equal(0.3f, hit.SoundEffectInstance.Volume, 5);

            CSoundManager.SetMasterVolume(100);
            Assert.Equal(1.0f, CSoundManager.MasterVolume);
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
            CSound hit = CSoundManager.PlaySound(false, HIT, true, 1.0f, 1000);
            Assert.Equal(0.001f, hit.SoundEffectInstance.Volume, 5);
            CSoundManager.Update(0.5f, 0, 0, 0, 0, 0, -1);
            Assert.Equal(0.501f, hit.SoundEffectInstance.Volume, 5);
            CSoundManager.Update(0.6f, 0, 0, 0, 0, 0, -1);
            Assert.Equal(1.0f, hit.SoundEffectInstance.Volume, 5);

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
            CSoundManager.StopSound(HIT);
            CSoundManager.PlaySound(HIT, true);
            CSoundManager.Update(2.0f, 0, 0, 0, 0, 0, -1);
            Assert.True(hit.IsPlaying());
            Assert.Equal(1.0f, hit.SoundEffectInstance.Volume, 5);
        }

        [Fact]
        public void MusicTakesFreeSlotsUpToMaxMusicPlaying()
        {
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
                Assert.True(first.IsPlaying() && second.IsPlaying() && third.IsPlaying());

                CSoundManager.SetBGMVolume(50);
                Assert.Equal(0.5f, first.SoundEffectInstance.Volume, 5);
                Assert.Equal(0.5f, second.SoundEffectInstance.Volume, 5);
                Assert.Equal(1.0f, third.SoundEffectInstance.Volume, 5);

                // stopping a music frees its slot for the next
                CSoundManager.StopSound(first);
                CSoundManager.StopSound(third);
                CSoundManager.PlaySoundAsBG("snd_other", true);
                CSoundManager.SetBGMVolume(0.2f);
                Assert.Equal(0.2f, second.SoundEffectInstance.Volume, 5);
                Assert.Equal(0.2f, third.SoundEffectInstance.Volume, 5);
                Restart();
            }
        }

        [Fact]
        public void SoundOffStopsAllAndRefusesToPlayUntilOn()
        {
            Restart("snd_hit", "snd_music");
            CSoundManager.LoadSound(HIT);
            CSoundManager.LoadSound(MUSIC, true);
            CSound hit = CSoundManager.PlaySound(HIT, true);
            CSound music = CSoundManager.PlaySoundAsBG(MUSIC, true);

            CSoundManager.ToogleSound();
            Assert.False(CSoundManager.IsSoundOn());
            Assert.False(hit.IsPlaying() || music.IsPlaying());
            Assert.Null(CSoundManager.PlaySound(HIT, true));
            Assert.False(CSoundManager.LoadSound(OTHER));

            CSoundManager.SetSoundOn(true);
            Assert.Same(hit, CSoundManager.PlaySound(HIT, true));
            Assert.True(hit.IsPlaying());
        }

        [Fact]
        public void PitchPanAnd3DPositionsReachTheInstance()
        {
            Restart("snd_hit");
            CSoundManager.LoadSound(HIT);
            CSound hit = CSoundManager.PlaySound(false, HIT, true, 1.0f, 0, null, 0.5f);
            Assert.Equal(0.5f, hit.SoundEffectInstance.Pitch, 5);
            CSoundManager.SetPitch(HIT, 2.0f);
            Assert.Equal(1.0f, hit.SoundEffectInstance.Pitch, 5);
            CSoundManager.SetPan("snd_hit", -0.5f);
            Assert.Equal(-0.5f, hit.SoundEffectInstance.Pan, 5);
            CSoundManager.StopSound(hit);

            // a source 3 units right of the listener, heard within 10 units: its emitter sits at 2 * 3 / 10
            CSoundManager.SetSourcePos(HIT, new float[] { 3, 0, 0 });
            CSoundManager.SetSourceVelocity(HIT, new float[] { 0, 1, 0 });
            CSoundManager.Play3D(HIT, true, 0, 10);
            Assert.True(hit.is3DSound() && hit.IsPlaying());
            CSoundManager.Update(0.016f, 1, 0, 0, 0, 0, -1);
            Assert.Equal(new Vector3(1.4f, 0, 0), hit.GetPosition());
            Assert.Equal(0.4f, CSoundManager.getDistanceFromListener(HIT), 5);
            Assert.Equal(new Vector3(1, 0, 0), CSoundManager.s_listeners[0].Position);
            Assert.Equal(new Vector3(0, 0, -1), CSoundManager.s_listeners[0].Forward);
        }

        [Fact]
        public void GameExitShutsTheManagerDown()
        {
            Restart("snd_hit");
            CSoundManager.LoadSound(HIT);
            CSound hit = CSoundManager.PlaySound(HIT, true);
            MethodInfo onExiting = typeof(Game).GetMethod("OnExiting", BindingFlags.NonPublic | BindingFlags.Instance);
            onExiting.Invoke(m_game, new object[] { m_game, EventArgs.Empty });

            Assert.False(CSoundManager.StartedUp);
            Assert.Null(CSoundManager.GetSoundInfo(HIT));
            Assert.False(hit.IsPlaying());
            Assert.True(hit.SoundEffect.IsDisposed);
            CSoundManager.StartUp();
        }
    }
}
