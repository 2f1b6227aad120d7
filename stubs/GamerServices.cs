// Stand-in for Microsoft.Xna.Framework.GamerServices (Xbox LIVE sign-in, achievements and
// leaderboards), which MonoGame does not ship. Xbox LIVE is a sign-in service and is not rebuilt:
// gamers, their achievements and leaderboards are kept in memory, and a gamer signs in only when
// the caller says so (SignedInGamer.SignIn / SignOut).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.GamerServices
{
    public abstract class Gamer
    {
        static readonly SignedInGamerCollection s_signedInGamers = new SignedInGamerCollection();

        public static SignedInGamerCollection SignedInGamers
        {
            get { return s_signedInGamers; }
        }

        public string Gamertag { get; protected set; }

        /// <summary>While set (only by a test), the gamer's calls to Xbox LIVE fail, as without a network.</summary>
        public bool Offline { get; set; }

        // The asynchronous calls of Xbox LIVE: the work runs on the thread pool, then the callback.
        internal static IAsyncResult BeginCall<T>(Gamer gamer, Func<T> work, AsyncCallback callback, object state)
        {
            bool offline = gamer.Offline;
            // Offline is this stub's own switch: every call of an offline gamer fails with
            // InvalidOperationException, which EndCall's Task.Result rethrows wrapped in
            // AggregateException.
            Task<T> task = Task.Factory.StartNew(s => offline ? throw new InvalidOperationException("Xbox LIVE is not reachable") : work(), state);
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
            return task;
        }

        internal static T EndCall<T>(IAsyncResult result)
        {
            return ((Task<T>)result).Result;
        }
    }

    public class SignedInGamerCollection
    {
        readonly SignedInGamer[] m_gamers = new SignedInGamer[4];

        public SignedInGamer this[PlayerIndex index]
        {
            get { return m_gamers[(int)index]; }
            internal set { m_gamers[(int)index] = value; }
        }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedOutEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        readonly List<Achievement> m_achievements;
        readonly object m_lock = new object();

        /// <summary>
        /// This public constructor lets the caller make gamers with their own achievements, while
        /// XNA creates signed-in gamers only from the platform's profiles.
        /// </summary>
        public SignedInGamer(string gamertag, params Achievement[] achievements)
        {
            Gamertag = gamertag;
            m_achievements = new List<Achievement>(achievements);
            LeaderboardWriter = new LeaderboardWriter();
        }

        public PlayerIndex PlayerIndex { get; private set; }

        public LeaderboardWriter LeaderboardWriter { get; private set; }

        /// <summary>Signs the gamer in on the given controller and raises SignedIn.</summary>
        public static void SignIn(PlayerIndex index, SignedInGamer gamer)
        {
            gamer.PlayerIndex = index;
            SignedInGamers[index] = gamer;
            if (SignedIn != null)
            {
                SignedIn(null, new SignedInEventArgs(gamer));
            }
        }

        /// <summary>Signs out the gamer of the given controller and raises SignedOut.</summary>
        public static void SignOut(PlayerIndex index)
        {
            SignedInGamer gamer = SignedInGamers[index];
            SignedInGamers[index] = null;
            if (gamer != null && SignedOut != null)
            {
                SignedOut(null, new SignedOutEventArgs(gamer));
            }
        }

        public IAsyncResult BeginGetAchievements(AsyncCallback callback, object state)
        {
            return BeginCall(this, () => { lock (m_lock) { return new AchievementCollection(m_achievements.ConvertAll(a => a.Clone())); } }, callback, state);
        }

        public AchievementCollection EndGetAchievements(IAsyncResult result)
        {
            return EndCall<AchievementCollection>(result);
        }

        public IAsyncResult BeginAwardAchievement(string achievementKey, AsyncCallback callback, object state)
        {
            return BeginCall(this, () =>
            {
                lock (m_lock)
                {
                    Achievement achievement = m_achievements.Find(a => a.Key == achievementKey);
                    if (achievement == null)
                    {
                        throw new ArgumentException("Unknown achievement " + achievementKey);
                    }
                    achievement.IsEarned = true;
                    return true;
                }
            }, callback, state);
        }

        public void EndAwardAchievement(IAsyncResult result)
        {
            EndCall<bool>(result);
        }
    }

    public class Achievement
    {
        readonly byte[] m_picture;

        /// <param name="picture">The achievement's picture, as PNG bytes.</param>
        public Achievement(string key, byte[] picture)
        {
            Key = key;
            m_picture = picture;
        }

        public string Key { get; private set; }

        public bool IsEarned { get; internal set; }

        public Stream GetPicture()
        {
            return new MemoryStream(m_picture, false);
        }

        internal Achievement Clone()
        {
            Achievement copy = new Achievement(Key, m_picture);
            copy.IsEarned = IsEarned;
            return copy;
        }
    }

    public class AchievementCollection : IEnumerable<Achievement>
    {
        readonly List<Achievement> m_list;

        internal AchievementCollection(List<Achievement> list)
        {
            m_list = list;
        }

        public int Count
        {
            get { return m_list.Count; }
        }

        public Achievement this[int index]
        {
            get { return m_list[index]; }
        }

        public IEnumerator<Achievement> GetEnumerator()
        {
            return m_list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_list.GetEnumerator();
        }
    }

    public enum LeaderboardKey
    {
        BestScoreLifeTime,
        BestScoreRecent,
        BestTimeLifeTime,
        BestTimeRecent,
    }

    public struct LeaderboardIdentity
    {
        public LeaderboardKey Key;

        public static LeaderboardIdentity Create(LeaderboardKey key)
        {
            LeaderboardIdentity identity = new LeaderboardIdentity();
            identity.Key = key;
            return identity;
        }
    }

    /// <summary>
    /// Empty here, so nothing can be written to a leaderboard, unlike XNA's LeaderboardWriter,
    /// which hands out leaderboard entries to write scores into.
    /// </summary>
    public class LeaderboardWriter
    {
    }

    public class LeaderboardReader
    {
        LeaderboardReader(LeaderboardIdentity identity, Gamer pivotGamer, int pageSize)
        {
            LeaderboardIdentity = identity;
            PivotGamer = pivotGamer;
            PageSize = pageSize;
        }

        public LeaderboardIdentity LeaderboardIdentity { get; private set; }
        public Gamer PivotGamer { get; private set; }
        public int PageSize { get; private set; }

        public static IAsyncResult BeginRead(LeaderboardIdentity identity, Gamer pivotGamer, int pageSize, AsyncCallback callback, object state)
        {
            // The reader returned holds only its request, with no entries or paging, unlike XNA's,
            // which carries the page of rows read around the pivot gamer.
            return Gamer.BeginCall(pivotGamer, () => new LeaderboardReader(identity, pivotGamer, pageSize), callback, state);
        }

        public static LeaderboardReader EndRead(IAsyncResult result)
        {
            return Gamer.EndCall<LeaderboardReader>(result);
        }
    }
}
