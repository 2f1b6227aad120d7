/*
 * Initialize hooks sign-in through GamerManager. From then on, each signed-in gamer's leaderboard
 * writer is stored and an asynchronous read of the BestScoreRecent leaderboard is started, and the
 * read's result becomes the reader. Both properties stay null until these callbacks have run.
 */
using System;
using Microsoft.Xna.Framework.GamerServices;
using WP7Lib.Util;

namespace WP7Lib.GamerServices
{
    public class LeaderboardManager : WP7Lib.Util.Singleton<LeaderboardManager>
    {
        bool m_getLeaderboardsStarted;
        private LeaderboardReader m_reader;
        public LeaderboardReader LeaderboardReader
        {
            get { return m_reader; }
        }
        private LeaderboardWriter m_writer;
        public LeaderboardWriter LeaderboardWriter
        {
            get { return m_writer; }
        }
        public void Initialize()
        {
            Util.Singleton<WP7Lib.GamerServices.GamerManager>.GetInstance().RegisterSignInEvent(GetLeaderboardsCall);
        }

        private void GetLeaderboardsCall(object Source, SignedInEventArgs Params)
        {
            SignedInGamer Gamer = Params.Gamer;
            if (Gamer != null)
            {
                m_writer = Gamer.LeaderboardWriter;
                // The started flag keeps a second sign-in from launching another read while one is
                // pending; the gamer travels as the async state for the callback.
                if(!m_getLeaderboardsStarted)
                {
                    Microsoft.Xna.Framework.GamerServices.LeaderboardIdentity LeaderboardIdentity = Microsoft.Xna.Framework.GamerServices.LeaderboardIdentity.Create(Microsoft.Xna.Framework.GamerServices.LeaderboardKey.BestScoreRecent);
                    m_getLeaderboardsStarted = true;
                    LeaderboardReader.BeginRead(LeaderboardIdentity, Gamer, 0, ReadLeaderboardsCallback, Gamer);
                }
            }
        }
        private void ReadLeaderboardsCallback(IAsyncResult Result)
        {
            SignedInGamer Gamer = Result.AsyncState as SignedInGamer;
            if(Gamer == null)
            {
                return;
            }
            lock (m_leaderboardsLock)
            {
                try
                {
                    // A failed read is ignored and the previous reader is kept. The flag is
                    // cleared either way, so a later sign-in can start a new read.
                    m_reader = LeaderboardReader.EndRead(Result);
                }
                catch (Exception) { }
                m_getLeaderboardsStarted = false;
                return;
            }
        }
        private object m_leaderboardsLock = new object();
    }
}
