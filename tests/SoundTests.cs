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
    }
}
