/*
 * Loads the signed-in gamer's achievements and keeps them as a list of picture-bearing items.
 * Initialize stores the graphics device and subscribes to sign-in through the GamerManager
 * singleton. A sign-in then starts an asynchronous fetch, and its callback rebuilds
 * AchievementList under a lock. AwardAchievement and IsAchievementEarned read the cached
 * collection under the same lock. An award's callback starts a fresh fetch so the cached earned
 * flags catch up.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using System;
using System.Collections.Generic;
using WP7Lib.Util;

namespace WP7Lib.GamerServices
{
    /// <summary>
    /// Manages the achievements of the signed-in gamer.
    /// </summary>
    public class AchievementManager : Singleton<AchievementManager>
    {
        private GraphicsDevice m_device;
        private AchievementCollection m_userAchievements;
        /// <summary>
        /// Guards m_userAchievements and AchievementList, which the asynchronous callbacks update
        /// while other calls read them.
        /// </summary>
        private object m_achievementsLock;
        /// <summary>
        /// Stops a second sign-in from starting an overlapping fetch; GetAchievementsCallback
        /// clears it.
        /// </summary>
        private bool m_getAchievementsStarted;

        public readonly List<AchievementListItem> AchievementList;

        public AchievementManager()
        {
            m_achievementsLock = new object();
            m_getAchievementsStarted = false;
            AchievementList = new List<AchievementListItem>();
        }

        public void Initialize( GraphicsDevice device )
        {
            m_device = device;
            Singleton<GamerManager>.Instance.RegisterSignInEvent(ReadAchievementsCallback); 
        }
       
        private void ReadAchievementsCallback(object sender, SignedInEventArgs args)
        {
            SignedInGamer gamer = args.Gamer;

            // Ignores events that carry no gamer, and ignores sign-ins that arrive while a fetch
            // is still pending.
            if ((gamer != null) && !m_getAchievementsStarted )
            {
                m_getAchievementsStarted = true;
                gamer.BeginGetAchievements(GetAchievementsCallback, gamer);
            }
        }

        private void GetAchievementsCallback(IAsyncResult result)
        {
            var gamer = result.AsyncState as SignedInGamer;

            if (gamer == null)
                return;

            lock (m_achievementsLock)
            {
                // The flag is cleared before EndGetAchievements, so a failed fetch still lets a
                // later sign-in retry.
                m_getAchievementsStarted = false;
                AchievementCollection achievements;
                try
                {
                    achievements = gamer.EndGetAchievements(result);
                }
                catch (Exception)
                {
                    // On failure the previous list and collection are left unchanged.
                    return;
                }

                AchievementList.Clear();

                m_userAchievements = achievements;

                int count = m_userAchievements.Count;
                for (int i = 0; i < count; i++)
                {
                    var currentAchievement = m_userAchievements[i];
                    // Each item decodes a texture from the achievement's picture on m_device,
                    // which Initialize must have set.
                    var newItem = new AchievementListItem(m_device, currentAchievement);
                    AchievementList.Add(newItem);
                }
            }
        }

        private void AwardAchievementCallback(IAsyncResult result)
        {            
            var gamer =
                result.AsyncState as SignedInGamer;
            if (gamer != null)
            {
                try
                {
                    gamer.EndAwardAchievement(result);
                }
                catch (Exception)
                {
                    return;
                }
                // Refetches so the cached IsEarned flags include the award that just completed.
                gamer.BeginGetAchievements(GetAchievementsCallback, gamer);
            }
        }

        /// <summary>
        /// Acts only for the gamer on PlayerIndex.One, and only after achievements have loaded;
        /// unknown or already earned keys do nothing.
        /// </summary>
        public void AwardAchievement(string AchievementKey)
        {
            var gamer =
                Gamer.SignedInGamers[PlayerIndex.One];
            if (gamer == null)
                return;
            
            lock (m_achievementsLock)
            {
                if (m_userAchievements != null)
                {
                    foreach (Achievement ach in m_userAchievements)
                    {
                        // string.Compare with two arguments is a case-sensitive, culture-sensitive
                        // comparison.
                        if (string.Compare(ach.Key , AchievementKey) == 0)
                        {
                            if (!ach.IsEarned)
                                gamer.BeginAwardAchievement(AchievementKey, AwardAchievementCallback, gamer);

                            break;
                        }
                    }
                }
            }
        }

        public bool IsAchievementEarned(string AchievementKey)
        {
            var gamer =
                Gamer.SignedInGamers[PlayerIndex.One];

            if (gamer != null)
            {
                lock (m_achievementsLock)
                {
                    if (m_userAchievements != null)
                    {
                        foreach (Achievement ach in m_userAchievements)
                        {
                            if (string.Compare(ach.Key, AchievementKey) == 0)
                                return ach.IsEarned;
                        }
                    }
                }
            }
            // Returns false when there is no gamer, the achievements have not loaded yet, or the
            // key was not found.
            return false;
        }
    }
}
