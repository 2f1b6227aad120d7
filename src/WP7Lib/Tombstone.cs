/*
 * Saves and restores application objects across Windows Phone deactivation by hooking
 * PhoneApplicationService events. On deactivation, Deactivated subscribers call Add and the list
 * is stored in the service's State dictionary; on an activation where the instance was not
 * preserved, the list is loaded, Activated subscribers read it back in the same order through the
 * Get methods, and then both the list and State are cleared. Activations with a preserved instance
 * skip restoring and raise FASActivated instead.
 */
using System.Collections;
using System.Collections.Generic;

using Microsoft.Phone;
using Microsoft.Phone.Shell;
namespace WP7Lib
{
	// Add custom objects in a Deactivated handler & Get them back in order in an Activated handler
	// Also when you Add from another class/thread, use lock()
	public class Tombstone
	{
		public delegate void OnDeactivated();
		public delegate void OnActivated();
		
		public static event OnDeactivated Deactivated;
		public static event OnActivated Activated;
		public static event OnActivated FASActivated;
		
		static Tombstone()
		{			
			s_IsResumingFromTombstone = false;
			
			PhoneApplicationService.Current.Deactivated += Current_Deactivated;
			PhoneApplicationService.Current.Activated += Current_Activated;
			
			// True when the process was started by reactivation rather than a fresh launch.
			IsRehydrated = PhoneApplicationService.Current.StartupMode == StartupMode.Activate;

			s_internalList = new List<object>();

			s_activatedCalled = false;
			s_deactivatedCalled = false;
		}
		
		static void Current_Activated(object sender, ActivatedEventArgs e)
        {
            // Only when the instance was not kept in memory is there a saved list to restore.
            if (!e.IsApplicationInstancePreserved)
    		{
                Tombstone_Activated();
                return;
    		}
			
			FAS_Activated();
        }

        static void Current_Deactivated(object sender, DeactivatedEventArgs e)
        {
        	Tombstone_Deactivated();
        }
		
		public static void Add(object obj)
		{
			s_internalList.Add(obj);
		}
		
		static void Start(bool save)
		{
			State = PhoneApplicationService.Current.State;
			
			if (save)
			{
				s_internalList.Clear();
				// Starting a save wipes everything in State, including any entries other code
				// stored there.
				State.Clear();
			}
			else
			{
				// Requires a list saved earlier under INTERNAL_LIST_NAME; the enumerator made here
				// is what the Get overloads advance through.
				s_internalList = (List<object>)State[INTERNAL_LIST_NAME];
				s_enumerator = s_internalList.GetEnumerator();
			}
		}
		
		static void End(bool save)
		{
			if (save)
			{
				State[INTERNAL_LIST_NAME] = s_internalList;
			}
			else
			{
				// Once the Activated handlers return, the restored objects and State are gone, so
				// Get and Get<T>(key) are usable only inside those handlers.
				s_internalList.Clear();
				State.Clear();
			}
		}
		
		public static void Tombstone_Activated()
		{	
			// The two flags make each handler run once until the opposite one has run.
			if (s_activatedCalled)
				return;
			
			s_activatedCalled = true;
			s_deactivatedCalled = false;
		
			Start(false);
			
			if (Activated != null)
				Activated();
			
			End(false);
		}
		
		public static void Tombstone_Deactivated()
		{
			// Setting s_IsResumingFromTombstone suppresses saving entirely.
			if (s_deactivatedCalled || s_IsResumingFromTombstone)
				return;
			
			s_deactivatedCalled = true;
			s_activatedCalled = false;
			
			Start(true);

			if (Deactivated != null)
				Deactivated();
			
			End(true);	
		}
		
		private const string INTERNAL_LIST_NAME = "Tombstone_internalList";
		
		// Internal list where objects are temporarily saved
		static List<object> s_internalList;
		
		// Internal enumerator
		static IEnumerator s_enumerator;
		
		static bool s_activatedCalled;
		static bool s_deactivatedCalled;
		
        public static bool
        	s_IsResumingFromTombstone;
        
        public static readonly bool
        	IsRehydrated;
		
		public static void FAS_Activated()
		{
			// Clears only the deactivated flag so the next deactivation saves again.
			s_deactivatedCalled = false;
			
			if (FASActivated != null)
				FASActivated();
		}
		
		// Returns attached state dictionary associated with application
		public static IDictionary<string, object> State;	
		
		public static void Get<T>(string key, out T obj)
		{
			// Reads a State entry by key and casts it to T.
			obj = (T)State[key];
		}
		
		// Get next object from the internal list
		public static object Get()
		{
			// The result of MoveNext is not checked, so reads must match the order and number of
			// the Add calls.
			s_enumerator.MoveNext();
			return s_enumerator.Current;
		}
		
		public static T Get<T>()
		{
			s_enumerator.MoveNext();
			return (T)s_enumerator.Current;
		}
		
		public static void Get<T>(out T value)
		{
			value = Get<T>();
		}

		public static float GetSingle()
		{
			return (float)Get();
		}

		public static float GetFloat()
		{
			return (float)Get();
		}

		public static void Get(out float value)
		{
			value = (float)Get();
		}
		
		public static long GetInt64()
		{
			return (long)Get();
		}
		
		public static void Get(out long value)
		{
			value = (long)Get();
		}
		
		public static ulong GetUInt64()
		{
			return (ulong)Get();
		}
		
		public static void Get(out ulong value)
		{
			value = (ulong)Get();
		}
				
		public static int GetInt32()
		{
			// The casts unbox, so the type must match exactly: an int that was added cannot be
			// read back with GetInt64.
			return (int)Get();
		}
		
		public static void Get(out int value)
		{
			value = (int)Get();
		}
		
		public static uint GetUInt32()
		{
			return (uint)Get();
		}
		
		public static void Get(out uint value)
		{
			value = (uint)Get();
		}
		
		public static short GetInt16()
		{
			return (short)Get();
		}
		
		public static void Get(out short value)
		{
			value = (short)Get();
		}
		
		public static ushort GetUInt16()
		{
			return (ushort)Get();
		}
		
		public static void Get(out ushort value)
		{
			value = (ushort)Get();
		}
		public static byte GetByte()
		{
			return (byte)Get();
		}
		
		public static void Get(out byte value)
		{
			value = (byte)Get();
		}
		
		public static sbyte GetSByte()
		{
			return (sbyte)Get();
		}
		
		public static void Get(out sbyte value)
		{
			value = (sbyte)Get();
		}
	}
}
