using System;
using System.Collections;

namespace Rebex.Net
{
	public partial class TlsSession
	{
		// session cache table
		private static Hashtable _cache = new Hashtable();

		// session lifetime management
		private static int _lastRemoved = Environment.TickCount;

		internal string Id
		{
			get { return _id; }
		}

		internal int LastUsed
		{
			get { return _lastUsed; }
		}

		internal int FirstUsed
		{
			get { return _firstUsed; }
		}

		internal void Touch()
		{
			// increment the use counter, checking for overflow
			int uc = this.UseCount;
			// Capping at Int32.MaxValue keeps the counter from wrapping to a negative value.
			int max = Int32.MaxValue;
			if (uc < max)
				_useCount++;

			// update the last use timestamp
			_lastUsed = Environment.TickCount;
		}


		internal static object CacheLock
		{
			get { return _cache.SyncRoot; }
		}


		internal static bool ContainsSession(string id)
		{
			// synchronized
			lock (CacheLock)
			{
				return _cache.ContainsKey(id);
			}
		}


		// add session into session cache
		internal static void StoreSession(string id, TlsSession session)
		{
			// synchronized
			lock (CacheLock)
			{
				// verify previous entry
				TlsSession entry = _cache[id] as TlsSession;
				// An entry with a null Id is a reservation placeholder, so a reserved id may be
				// filled in; only a real session already stored here throws.
				if (entry != null && entry.Id != null)
					throw new ArgumentException("This session was already added into session cache.");

				// replace session entry
				_cache[id] = session;
			}
		}

		/// <summary>
		/// Hashtable.Add throws if the id is already present, so an id can be reserved only once.
		/// </summary>
		internal static void ReserveSession(string id)
		{
			// synchronized
			lock (CacheLock)
				_cache.Add(id, new TlsSession(null, null, null, null, null));
		}

		internal static TlsSession GetSession(string id)
		{
			TlsSession session = _cache[id] as TlsSession;

			// update last use remember
			if (session != null)
				session.Touch();

			return session;
		}


		// encodes binary data as Base64 without padding
		internal static string ToBase64Unpadded(byte[] id)
		{
			if (id == null || id.Length == 0)
				return null;

			// A 32-byte id encodes to 44 characters ending in one '=', which the trim leaves as
			// 43.
			string retVal = Convert.ToBase64String(id, 0, id.Length);

			// trim padding characters
			return retVal.TrimEnd('=');
		}


		// should be called periodically, to maintain the session cache
		internal static void RemoveExpired()
		{
			// ensure the whole batch is synchronized
			lock (CacheLock)
			{
				// relevant for all session usage scenarios
				int now = Environment.TickCount;

				// limitation: cache should be at least 60 sec old and 100 sessions large
				int diff = now - _lastRemoved;
				if (diff < 60000 || _cache.Count < 100)
					return;

				// list for elements to remove
				ArrayList toremove = new ArrayList();

				// Keys are collected first and removed after the loop, because changing the
				// Hashtable while enumerating it throws. A reservation placeholder has a null Id,
				// so entries are removed by their key.
				foreach (DictionaryEntry entry in _cache)
				{
					TlsSession session = (TlsSession)entry.Value;
					// remove obsolete sessions
					TimeSpan remind;
					bool unused = (session.UseCount == 0);
					if (unused)
					{
						// remove unused sessions (created but not used) not used within 5 minutes
						remind = TimeSpan.FromMilliseconds(now - session.LastUsed);
						if (remind.TotalMilliseconds > 300000)
						{
							toremove.Add(entry.Key);
						}
						// Unused sessions never reach the age or ticket checks below.
						continue;
					}
					else
					{
						// remove used sessions not used within 30 minutes
						remind = TimeSpan.FromMilliseconds(now - session.LastUsed);
						if (remind.TotalMilliseconds > 1800000)
						{
							toremove.Add(entry.Key);
							continue;
						}
					}

					// remove sessions older than one day
					remind = TimeSpan.FromMilliseconds(now - session.FirstUsed);
					if (remind.TotalMilliseconds > 86400000)
					{
						toremove.Add(entry.Key);
						continue;
					}

					// remove sessions flagged by their session ticket
					if (session.PskTickets.Match<bool>(delegate(SessionTicket ticket) { return ticket.cmyn; }, delegate { return false; }))
					{
						toremove.Add(entry.Key);
						continue;
					}
				}

				// cleanup the selected items from session cache
				string[] items = (string[])toremove.ToArray(typeof(string));
				for (int n = 0; n < items.Length; n++)
					_cache.Remove(items[n]);
			}
		}
	}
}
