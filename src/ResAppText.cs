using System.Collections.Generic;

namespace MELDADEX.APP.Common
{

	/// <summary>
	/// application texts.
	/// </summary>
	public static class ResAppText
	{
		private static readonly Dictionary<string, string> m_Texts = new Dictionary<string, string>
		{
			{ "TXT_ACTION_NONE", "No action" },
			{ "TXT_ACTION_SCRIPT", "Export script" },
			{ "TXT_ACTION_INSTALL", "Install database" },
			{ "TXT_ACTION_REMOVE", "Remove database" },
			{ "TXT_ACTION_UPGRADE", "Upgrade database" },
			{ "MSG_DATABASE_VER1", "The {0} database has version {2}, but version {1} is required." },
			{ "MSG_DATABASE_VER2", "The {0} database is not installed." },
			{ "ERR_CONCURRENCY", "The record was changed or deleted by another user." },
			{ "ERR_DATA_FETCH", "The record could not be read back from the database." },
		};

		/// <summary>
		/// text of the key (the key itself when unknown).
		/// </summary>
		public static string Text(string key)
		{
			string text;
			return m_Texts.TryGetValue(key, out text) ? text : key;
		}

		/// <summary>
		/// error: code already used.
		/// </summary>
		public static string ErrorRecNotUnique(string field, string code)
		{
			return string.Format("The {0} '{1}' is already used.", field, code);
		}

		/// <summary>
		/// error: record used by another table.
		/// </summary>
		public static string ErrorRecReference(string table, string key, string refTable)
		{
			return string.Format("The {0} record '{1}' is used in {2}.", table, key, refTable);
		}
	}
}
