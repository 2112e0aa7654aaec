using System;

namespace MELDADEX.APP.DB
{
	/// <summary>
	/// Interface used to map the DBMS table rows to objects.
	/// </summary>
	[Serializable]
	public class dolRecord<T> where T: dorObject
	{
		private T[] _list;
		private int _pages;
		private int _cpage;
		
		
		/// <summary>
		/// Reassignment Constructor
		/// </summary>
		/// <param name="list">
		/// Array of objects
		/// </param>
		/// <exception cref="System.ArgumentNullException">
		/// Thrown is <paramref name="list"/> is null.
		/// </exception>
		public dolRecord(T[] list)
		{
			// An empty array is accepted; only null is refused.
			if( list != null)
				this._list = list;
			else
				throw new System.ArgumentNullException("list");
		}
		
		/// <summary>
		/// Reassignment Constructor
		/// </summary>
		/// <param name="list">
		/// Array of objects
		/// </param>
		/// <exception cref="System.ArgumentNullException">
		/// Thrown is <paramref name="list"/> is null.
		/// </exception>
		public dolRecord(T[] list, int pages, int cpage):this(list)
		{
			this._pages = pages;
			
			// CurrentPage is kept only when pages is non-zero and cpage is positive, otherwise it
			// stays 0. So (list, 5, 2) gives 2, while (list, 0, 3) and (list, 5, -1) give 0. Pages
			// is stored as given and not checked against cpage.
			if(pages != 0)
				if(cpage > 0)
					this._cpage = cpage;
		}
		
		/// <summary>
		/// List of objects.
		/// </summary>
		public T[] List
		{
			get { return this._list; }
		}
		
		/// <summary>
		/// Number of pages.
		/// </summary>
		public int Pages
		{
			get { return this._pages; }
		}
		
		public int CurrentPage
		{
			get { return this._cpage; }
		}
	}
	
	/// <summary>
	/// Interface used to map the DBMS table rows to objects.
	/// </summary>
	[Serializable]
	public class dolRecord<T,T2>
		where T: dorObject
		where T2: dorObject
	{
		private T[] _list;
		private T2[] _list2;
		private int _pages;
		private int _cpage;
		
		
		/// <summary>
		/// Reassignment Constructor
		/// </summary>
		/// <param name="list">
		/// Array of objects
		/// </param>
		/// <exception cref="System.ArgumentNullException">
		/// Thrown if <paramref name="list"/> and <paramref name="list2"/> are both null.
		/// </exception>
		public dolRecord(T[] list, T2[] list2)
		{
			// Either list may be null, but not both; the exception then names list.
			if(( list != null)||(list2 !=null))
			{
				this._list = list;
				this._list2 = list2;
			}
			else
				throw new System.ArgumentNullException("list");
		}
		
		/// <summary>
		/// Reassignment Constructor
		/// </summary>
		/// <param name="list">
		/// Array of objects
		/// </param>
		/// <exception cref="System.ArgumentNullException">
		/// Thrown if <paramref name="list"/> and <paramref name="list2"/> are both null.
		/// </exception>
		public dolRecord(T[] list, T2[] list2, int pages, int cpage):this(list, list2)
		{
			this._pages = pages;
			
			// Same rule as the single-list form: CurrentPage stays 0 unless pages is non-zero and
			// cpage is positive.
			if(pages != 0)
				if(cpage > 0)
					this._cpage = cpage;
		}
		
		/// <summary>
		/// List of objects.
		/// </summary>
		public T[] List
		{
			get { return this._list; }
		}
		
		public T2[] List2
		{
			get { return this._list2; }
		}
		
		/// <summary>
		/// Number of pages.
		/// </summary>
		public int Pages
		{
			get { return this._pages; }
		}
		
		public int CurrentPage
		{
			get { return this._cpage; }
		}
	}
}
