using System;
using MELDADEX.APP.Common;

namespace MELDADEX.APP.DB
{

	/// <summary>
	/// command manager.
	/// </summary>
	public class DataCommandManager
	{
		private MiniCache m_Pool;

		/// <summary>
		/// create data layer.
		/// </summary>
		public DataCommandManager()
		{
			m_Pool = MiniCacheManager.Create("DOPOOL", 10, 0);
		}

		/// <summary>
		/// get command.
		/// </summary>
		public doBase Get(Type type)
		{
			string key = MiniCacheManager.GetKey(type);
			// Pooled objects are keyed by type, so any released instance of that type may be
			// handed out. When none is pooled, a new one is created.
			doBase dob = m_Pool.Pick(key) as doBase;

			if (dob != null) return dob;

			return DataFactory.GetObject(type);
		}

		/// <summary>
		/// add command only.
		/// </summary>
		public void Add(doBase dob)
		{
			if (dob == null) return;

			// Release runs before pooling so that the next Get receives a reset object.
			dob.Release();
			m_Pool.Add(MiniCacheManager.GetKey(dob.GetType()), dob);
		}

		/// <summary>
		/// add commands only.
		/// </summary>
		public void Add(doBase[] dobs)
		{
			if (dobs == null) return;

			// The pool is shrunk once by the batch size before adding. A null element in the array
			// throws at Release.
			m_Pool.Shrink(dobs.Length);

			for (int i = 0; i < dobs.Length; i++)
			{
				doBase dob = dobs[i];

				dob.Release();
				m_Pool.Add(MiniCacheManager.GetKey(dob.GetType()), dob, false);
			}
		}

		/// <summary>
		/// clear all data from cahce.
		/// </summary>
		public void Clear()
		{
			m_Pool.Flush();
		}
	}
}
