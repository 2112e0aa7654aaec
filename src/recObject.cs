using System;

namespace MELDADEX.APP.Common
{

	/// <summary>
	/// base of serializable records.
	/// </summary>
	[Serializable]
	public abstract class recObject
	{
		/// <summary>
		/// code value (null becomes empty).
		/// </summary>
		protected static string NotNullCode(string value)
		{
			return value ?? string.Empty;
		}

		/// <summary>
		/// text value (null becomes empty).
		/// </summary>
		protected static string NotNullText(string value)
		{
			return value ?? string.Empty;
		}
	}

	/// <summary>
	/// record with a surrogate key.
	/// </summary>
	public interface IRecord
	{
	}
}
