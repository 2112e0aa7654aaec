using System;

namespace MELDADEX.APP.DB
{

	/// <summary>
	/// base adapter.
	/// </summary>
	[Serializable]
	public abstract class doaBase<T> where T : dorBase
	{
		private T _rec;

		/// <summary>
		/// create object.
		/// </summary>
		public doaBase(T rec)
		{
			// Every adapter wraps exactly one record, and a null record throws, so REC is never
			// null.
			if (rec == null) throw new ArgumentNullException("record");
			_rec = rec;
		}

		/// <summary>
		/// primary record.
		/// </summary>
		public T REC
		{
			get { return _rec; }
		}
	}
}
