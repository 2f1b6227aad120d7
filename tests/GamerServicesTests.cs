using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using WP7Lib.GamerServices;
using WP7Lib.Util;
using Xunit;

namespace WP7Lib.Tests
{
    /// <summary>Sign-in is global: these run one at a time, and achievement pictures need the device.</summary>
    [Collection("Game")]
    public class GamerServicesTests
    {
        private readonly GameFixture m_fixture;

        public GamerServicesTests(GameFixture fixture)
        {
            m_fixture = fixture;
        }

        // MonoGame makes textures asked for on other threads when Game.Run's loop drains its UI-thread
        // queue after each frame; RunOneFrame does not, so the waits here drain it.
        static readonly Action s_runUIThreadQueue = (Action)Delegate.CreateDelegate(typeof(Action),
            typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Threading").GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic));

        // The Begin/End calls finish on the thread pool.
        static bool WaitFor(Func<bool> condition, int steps = 250)
        {
            // Each step drains the UI-thread queue, then sleeps 20 ms, so 250 steps wait up to
            // about 5 s. The condition is tested once more after the loop, so a result reached on
            // the last step still counts.
            for (int i = 0; i < steps && !condition(); i++)
            {
                s_runUIThreadQueue();
                Thread.Sleep(20);
            }
            return condition();
        }

        // True once the list read last holds two items and the first is earned as given (read without the lock
        // that the reading callback holds while it waits for the UI thread).
        static bool ListRead(AchievementManager manager, bool firstEarned)
        {
            // ToArray takes one copy, so the length and both items are checked on the same list.
            AchievementListItem[] items = manager.AchievementList.ToArray();
            return items.Length == 2 && items[0] != null && items[1] != null && items[0].InnerAchievement.IsEarned == firstEarned;
        }

        // Signs the gamer in again (a read that failed before may then start once more).
        static bool SignedInAgain(PlayerIndex index, SignedInGamer gamer)
        {
            // Returns true so it can open an && chain, signing in again on every step of WaitFor.
            SignedInGamer.SignIn(index, gamer);
            return true;
        }

        [Fact]
        public void HandlersRegisteredTwiceFireOnceAndStopWhenUnregistered()
        {
            GamerManager manager = Singleton<GamerManager>.Instance;
            int signedIn = 0, signedOut = 0;
            EventHandler<SignedInEventArgs> onSignIn = (s, e) => signedIn++;
            EventHandler<SignedOutEventArgs> onSignOut = (s, e) => signedOut++;
            // Registering twice must still give one call per event.
            manager.RegisterSignInEvent(onSignIn);
            manager.RegisterSignInEvent(onSignIn);
            manager.RegisterSignOutEvent(onSignOut);
            manager.RegisterSignOutEvent(onSignOut);

            // PlayerIndex.Two keeps this test clear of One and Three, which the other tests sign
            // in.
            SignedInGamer.SignIn(PlayerIndex.Two, new SignedInGamer("two"));
            SignedInGamer.SignOut(PlayerIndex.Two);
            Assert.Equal(1, signedIn);
            Assert.Equal(1, signedOut);

            manager.UnregisterSignInEvent(onSignIn);
            manager.UnregisterSignOutEvent(onSignOut);
            SignedInGamer.SignIn(PlayerIndex.Two, new SignedInGamer("two"));
            SignedInGamer.SignOut(PlayerIndex.Two);
            Assert.Equal(1, signedIn);
            Assert.Equal(1, signedOut);
        }

        [Fact]
        public void AchievementsAreReadOnSignInAwardedOnceAndLeftAloneWithoutAGamer()
        {
            byte[] png;
            // A real 2 x 3 PNG, so that a picture height of 3 can be checked after the read.
            using (Texture2D picture = new Texture2D(m_fixture.Device, 2, 3))
            using (MemoryStream stream = new MemoryStream())
            {
                picture.SetData(new Color[6]);
                picture.SaveAsPng(stream, 2, 3);
                png = stream.ToArray();
            }
            Achievement first = new Achievement("first", png);
            Achievement second = new Achievement("second", png);
            AchievementManager manager = Singleton<AchievementManager>.Instance;
            // Initialize gets the device that the pictures are made on.
            manager.Initialize(m_fixture.Device);

            SignedInGamer.SignIn(PlayerIndex.One, new SignedInGamer("one", first, second));
            try
            {
                Assert.True(WaitFor(() => ListRead(manager, false)));
                Assert.Equal("second", manager.AchievementList[1].InnerAchievement.Key);
                Assert.Equal(3, manager.AchievementList[1].AchievementPicture.Height);
                Assert.False(manager.IsAchievementEarned("first"));

                manager.AwardAchievement("first");
                Assert.True(WaitFor(() => ListRead(manager, true)));
                Assert.True(manager.IsAchievementEarned("first"));
                Assert.True(first.IsEarned);
                Assert.False(manager.IsAchievementEarned("second"));

                // an earned achievement is not awarded again, so the list is not read again
                AchievementListItem item = manager.AchievementList[0];
                manager.AwardAchievement("first");
                // A fixed wait of 15 steps, about 300 ms, since nothing is expected to change.
                WaitFor(() => false, 15);
                Assert.Same(item, manager.AchievementList[0]);
            }
            finally
            {
                // Signed out in finally so a failing assertion does not leave player One signed in
                // for later tests.
                SignedInGamer.SignOut(PlayerIndex.One);
            }

            // Without a signed-in gamer nothing reads as earned, and awarding changes nothing.
            Assert.False(manager.IsAchievementEarned("first"));
            manager.AwardAchievement("second");
            WaitFor(() => false, 15);
            Assert.False(second.IsEarned);

            // a read that fails keeps the list, and the next sign-in reads again
            SignedInGamer offline = new SignedInGamer("offline") { Offline = true };
            SignedInGamer.SignIn(PlayerIndex.One, offline);
            try
            {
                WaitFor(() => false, 15);
                // The failed read left the two items of the earlier gamer in place.
                Assert.Equal(2, manager.AchievementList.Count);
                offline.Offline = false;
                // The gamer "offline" has no achievements, so a read that succeeds empties the
                // list. Signing in on each step starts the read again.
                Assert.True(WaitFor(() => SignedInAgain(PlayerIndex.One, offline) && manager.AchievementList.Count == 0));
            }
            finally
            {
                SignedInGamer.SignOut(PlayerIndex.One);
            }
        }

        [Fact]
        public void LeaderboardKeepsTheWriterAndReadsBestScoreRecentOnSignIn()
        {
            LeaderboardManager manager = Singleton<LeaderboardManager>.Instance;
            manager.Initialize();
            // Offline first, so the first read fails.
            SignedInGamer gamer = new SignedInGamer("board") { Offline = true };

            // a read that fails lets the next sign-in read again
            SignedInGamer.SignIn(PlayerIndex.Three, gamer);
            gamer.Offline = false;
            Assert.True(WaitFor(() => SignedInAgain(PlayerIndex.Three, gamer) && manager.LeaderboardReader != null && manager.LeaderboardReader.PivotGamer == gamer));
            // Signed out before the checks: the writer and the reader stay after sign-out.
            SignedInGamer.SignOut(PlayerIndex.Three);
            Assert.Same(gamer.LeaderboardWriter, manager.LeaderboardWriter);
            Assert.Equal(LeaderboardKey.BestScoreRecent, manager.LeaderboardReader.LeaderboardIdentity.Key);
        }
    }
}
