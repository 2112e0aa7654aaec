using System;
using System.Collections.Generic;

namespace MELDADEX.APP.Common
{

	/// <summary>
	/// creates named object caches.
	/// </summary>
	public static class MiniCacheManager
	{
		/// <summary>
		/// create cache of at most size entries; minutes is how long an entry may stay (0 for no limit).
		/// </summary>
		public static MiniCache Create(string name, int size, int minutes)
		{
			return new MiniCache(name, size, minutes);
		}

		/// <summary>
		/// cache key of a type.
		/// </summary>
		public static string GetKey(Type type)
		{
			if (type == null) throw new ArgumentNullException("type");
			return type.FullName;
		}
	}

	/// <summary>
	/// keyed store of objects, several per key allowed; when full, the oldest entry goes first.
	/// </summary>
	public class MiniCache
	{
		private class Entry
		{
			public string Key;
			public object Value;
			public DateTime Added;
		}

		private int m_Size;
		private TimeSpan m_Life;
		/// <summary>
		/// Entries in the order added, oldest first.
		/// </summary>
		private List<Entry> m_Entries = new List<Entry>();

		/// <summary>
		/// create cache.
		/// </summary>
		public MiniCache(string name, int size, int minutes)
		{
			m_Size = size;
			m_Life = TimeSpan.FromMinutes(minutes);
		}

		/// <summary>
		/// newest entry of the key (stays in the cache), null if none.
		/// </summary>
		public object Get(string key)
		{
			lock (m_Entries)
			{
				int i = Find(key, true);
				return i < 0 ? null : m_Entries[i].Value;
			}
		}

		/// <summary>
		/// takes one entry of the key out of the cache, null if none.
		/// </summary>
		public object Pick(string key)
		{
			lock (m_Entries)
			{
				int i = Find(key, false);
				if (i < 0) return null;

				object value = m_Entries[i].Value;
				m_Entries.RemoveAt(i);
				return value;
			}
		}

		/// <summary>
		/// add entry, making room first.
		/// </summary>
		public void Add(string key, object obj)
		{
			Add(key, obj, true);
		}

		/// <summary>
		/// add entry; without shrink the caller has made room already.
		/// </summary>
		public void Add(string key, object obj, bool shrink)
		{
			if (key == null) throw new ArgumentNullException("key");

			lock (m_Entries)
			{
				if (shrink) Shrink(1);
				m_Entries.Add(new Entry { Key = key, Value = obj, Added = DateTime.UtcNow });
			}
		}

		/// <summary>
		/// drops expired entries, then the oldest ones until count more fit.
		/// </summary>
		public void Shrink(int count)
		{
			lock (m_Entries)
			{
				RemoveExpired();

				int remove = m_Entries.Count + count - m_Size;
				if (remove > 0) m_Entries.RemoveRange(0, Math.Min(remove, m_Entries.Count));
			}
		}

		/// <summary>
		/// clear all entries.
		/// </summary>
		public void Flush()
		{
			lock (m_Entries)
			{
				m_Entries.Clear();
			}
		}

		private int Find(string key, bool newest)
		{
			RemoveExpired();

			for (int n = 0; n < m_Entries.Count; n++)
			{
				int i = newest ? m_Entries.Count - 1 - n : n;
				if (m_Entries[i].Key == key) return i;
			}
			return -1;
		}

		private void RemoveExpired()
		{
			if (m_Life <= TimeSpan.Zero) return;

			DateTime limit = DateTime.UtcNow - m_Life;
			m_Entries.RemoveAll(e => e.Added < limit);
		}
	}
}
