/*
 * Keeps the sign-in and sign-out handlers in its own lists, so that each handler is attached to
 * the static SignedInGamer events at most once. A handler is detached only if it was attached
 * here. Registering a null handler, or the same handler twice, leaves the event untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;

namespace WP7Lib.GamerServices
{
    public class GamerManager: WP7Lib.Util.Singleton<GamerManager>
    {
        private List<EventHandler<SignedInEventArgs>> m_signedInHandlers;
        private List<EventHandler<SignedOutEventArgs>> m_signedOutHandlers;

        /// <summary>
        /// Returns true only for a new non-null handler. The list is passed by ref because it is
        /// created on first use and must be stored back into the field.
        /// </summary>
        private bool ManageEventHandlerAdd<T>(T EventHandler, ref List<T> EventList)
        {
            if(EventHandler == null)
            {
                return false;
            }
            if(EventList == null)
            {
                EventList = new List<T>();
            }
            if(!EventList.Contains(EventHandler))
            {
                EventList.Add(EventHandler);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns false for a null handler, for a list never created, or for a handler not in the
        /// list, so the matching -= runs only for handlers this class attached.
        /// </summary>
        private bool ManageEventHandlerRemove<T>(T EventHandler, List<T> EventList)
        {
            if(EventHandler == null)
            {
                return false;
            }
            int EventIndex = -1;
            if(EventList == null || ((EventIndex = EventList.IndexOf(EventHandler)) == -1))
            {
                return false;
            }
            EventList.RemoveAt(EventIndex);
            return true;
        }

        public void RegisterSignInEvent(EventHandler<SignedInEventArgs> SignInCallback)
        {
            // The event subscription follows the list, so a duplicate call does not make the
            // handler run twice.
            if(ManageEventHandlerAdd<EventHandler<SignedInEventArgs>>(SignInCallback, ref m_signedInHandlers))
            {
                SignedInGamer.SignedIn += SignInCallback;
            }
        }
        public void RegisterSignOutEvent(EventHandler<SignedOutEventArgs> SignOutCallback)
        {
            if(ManageEventHandlerAdd<EventHandler<SignedOutEventArgs>>(SignOutCallback,ref m_signedOutHandlers))
            {
                SignedInGamer.SignedOut += SignOutCallback;
            }
        }

        public void UnregisterSignInEvent(EventHandler<SignedInEventArgs> SignInCallback)
        {
            if (ManageEventHandlerRemove<EventHandler<SignedInEventArgs>>(SignInCallback, m_signedInHandlers))
            {
                SignedInGamer.SignedIn -= SignInCallback;
            }
        }
        public void UnregisterSignOutEvent(EventHandler<SignedOutEventArgs> SignOutCallback)
        {
            if (ManageEventHandlerRemove<EventHandler<SignedOutEventArgs>>(SignOutCallback, m_signedOutHandlers))
            {
                SignedInGamer.SignedOut -= SignOutCallback;
            }
        }
    }
}
