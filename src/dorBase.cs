/*
 * Defines the base record with an integer surrogate ID and a sort order for records, plus a lookup
 * record whose code, name and extra-tag strings start out empty.
 */
using System;
using MELDADEX.APP.Common;

namespace MELDADEX.APP.DB
{

	/// <summary>
	/// business object.
	/// </summary>
	[Serializable]
	public class dorBase : dorObject, IRecord
	{
		private int _id;

		/// <summary>
		/// surogate key.
		/// </summary>
		public int ID
		{
			get { return _id; }
			set { _id = value; }
		}

		/// <summary>
		/// compare on positive.
		/// </summary>
		public static int Compare(dorBase x, dorBase y)
		{
			// Nulls sort before any record, and two nulls are equal.
			if (x == null)
			{
				if (y != null) return -1;
				return 0;
			}

			if (y == null) return +1;

			// Deleted records come first and are ordered among themselves by ascending ID.
			if (x.RecState == DataRecState.Deleted)
			{
				if (y.RecState != x.RecState) return -1;

				return x.ID.CompareTo(y.ID);
			}

			if (y.RecState == DataRecState.Deleted) return +1;

			// Non-negative IDs come next in ascending order, then negative IDs in descending
			// order. For example, undeleted IDs 3, -1, 1, -2 sort as 1, 3, -1, -2.
			if (x.ID < 0)
			{
				if (y.ID >= 0) return +1;

				return -x.ID.CompareTo(y.ID);
			}

			if (y.ID < 0) return -1;

			return x.ID.CompareTo(y.ID);
		}
	}

	/// <summary>
	/// lookup table.
	/// </summary>
	[Serializable]
	public class dorBaseLookup : dorBase
	{
		/// <summary>
		/// code.
		/// </summary>
		public string Code
		{
			get { return _code; }
			set { _code = NotNullCode(value); }
		}

		/// <summary>
		/// name.
		/// </summary>
		public string Name
		{
			get { return _name; }
			set { _name = NotNullText(value); }
		}

		/// <summary>
		/// extra tag.
		/// </summary>
		public string ExtCode
		{
			get { return _extcode; }
			set { _extcode = NotNullText(value); }
		}

		//------------
		
		private string _code = string.Empty;
		private string _name = string.Empty;
		private string _extcode = string.Empty;
	}
}
