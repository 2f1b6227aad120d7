/*
 * Drives the Tombstone save/restore cycle by raising deactivation and activation on
 * PhoneApplicationService.Current, checking through TestGame counters which callbacks ran, and
 * verifies that Manifest lookups over generated .xnb string lists ignore case. The save delegate
 * pushes values in order plus one keyed value, and the load delegate must pull them back in that
 * same order. The Game fixture and the static Tombstone events outlive each test, so counters are
 * compared as deltas and the delegates are removed in finally.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Content;
using WP7Lib;
using WP7Lib.Content;
using Xunit;

namespace WP7Lib.Tests
{
    /// <summary>Jobs 20-21: tombstoning through the Microsoft.Phone.Shell stand-in, and the content manifest.</summary>
    [Collection("Game")]
    public class TombstoneTests
    {
        /// <summary>
        /// Shared across the Game collection, so the TestGame and its counters carry over from
        /// other tests.
        /// </summary>
        private readonly GameFixture m_fixture;

        public TombstoneTests(GameFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void DeactivationThenActivationRestoresObjectsInOrder()
        {
            TestGame game = m_fixture.Game;
            PhoneApplicationService phone = PhoneApplicationService.Current;
            int level = 7;
            object[] restored = null;
            // Positional values are pushed in this exact order; the load delegate must read them
            // back in the same order and types.
            Tombstone.OnDeactivated save = () =>
            {
                Tombstone.Add(level);
                Tombstone.Add(2.5f);
                Tombstone.Add("hero");
                Tombstone.Add(9L);
                Tombstone.Add((byte)3);
                // Reads level at call time, so changing level later changes what the next
                // deactivation saves.
                Tombstone.State["score"] = level * 10;
            };
            Tombstone.OnActivated load = () =>
            {
                int i, score;
                Tombstone.Get(out i);
                // The keyed value can be read between positional reads without disturbing their
                // order: i comes first and the float still follows.
                Tombstone.Get("score", out score);
                restored = new object[] { i, Tombstone.GetFloat(), Tombstone.Get<string>(), Tombstone.GetInt64(), Tombstone.GetByte(), score };
            };
            Tombstone.Deactivated += save;
            Tombstone.Activated += load;
            try
            {
                // Baselines, since earlier tests on the shared fixture may already have raised
                // these events.
                int deactivated = game.TombstoneDeactivatedCount, activated = game.TombstoneActivatedCount, switched = game.FASActivatedCount;
                phone.RaiseDeactivated();
                Assert.Equal(deactivated + 1, game.TombstoneDeactivatedCount);
                // The five positional values and the score key together are expected to occupy
                // exactly two State entries.
                Assert.Equal(2, phone.State.Count);
                phone.RaiseActivated(false);
                Assert.Equal(activated + 1, game.TombstoneActivatedCount);
                Assert.Equal(new object[] { 7, 2.5f, "hero", 9L, (byte)3, 70 }, restored);
                // Restoring consumes the saved state, leaving the phone state empty.
                Assert.Empty(phone.State);
                // A non-preserved activation counts only as a tombstone activation, not as a fast
                // switch.
                Assert.Equal(switched, game.FASActivatedCount);

                // instance preserved (fast application switch): nothing to restore; the next deactivation saves anew
                restored = null;
                phone.RaiseDeactivated();
                // true means the instance survived, so the load delegate is skipped and only the
                // fast-switch counter moves.
                phone.RaiseActivated(true);
                Assert.Null(restored);
                Assert.Equal(switched + 1, game.FASActivatedCount);
                level = 8;
                phone.RaiseDeactivated();
                phone.RaiseActivated(false);
                Assert.Equal(new object[] { 8, 2.5f, "hero", 9L, (byte)3, 80 }, restored);
                // Three deactivations in all, but only the two non-preserved activations count as
                // tombstone activations.
                Assert.Equal(deactivated + 3, game.TombstoneDeactivatedCount);
                Assert.Equal(activated + 2, game.TombstoneActivatedCount);
                Assert.Equal(switched + 1, game.FASActivatedCount);
            }
            finally
            {
                // Tombstone events are static; handlers left attached would run during later
                // tests.
                Tombstone.Deactivated -= save;
                Tombstone.Activated -= load;
            }
        }

        [Fact]
        public void ManifestFromListAndContentFilesIgnoresCase()
        {
            string dir = Path.Combine(System.AppContext.BaseDirectory, "Content");
            // The default manifest takes its asset name from the library config, so
            // ExistsInDefault reads this file.
            string main = Path.Combine(dir, WP7CGame.LibConfig.Content_ManifestName + ".xnb");
            string other = Path.Combine(dir, "wp7lib_test_manifest.xnb");
            Xnb.WriteStringList(main, new[] { "Sprites/Hero.bsprite", "sounds/theme.wav" });
            Xnb.WriteStringList(other, new[] { "a.png" });
            try
            {
                // Matching ignores case but compares the whole relative path, so the bare file
                // name in the next check is not found.
                Assert.True(Manifest.ExistsInDefault("SPRITES/hero.BSPRITE"));
                Assert.False(Manifest.ExistsInDefault("Hero.bsprite"));
                Assert.True(Manifest.Create("wp7lib_test_manifest").Exists("A.PNG"));
                ContentManager content = new ContentManager(m_fixture.Game.Services, "Content");
                Assert.Equal(new[] { "a.png" }, Manifest.Create(content, "wp7lib_test_manifest").Files);
                // A manifest can also be built from an in-memory list, with the same
                // case-insensitive lookup.
                Assert.True(Manifest.Create(new List<string> { "Level1.bin" }).Exists("level1.BIN"));
                // An asset that does not exist surfaces the ContentManager's load exception.
                Assert.Throws<ContentLoadException>(() => Manifest.Create(content, "wp7lib_test_missing"));
            }
            finally
            {
                // Files are deleted even when an assertion fails, so other tests never see them.
                File.Delete(main);
                File.Delete(other);
            }
        }
    }
}
