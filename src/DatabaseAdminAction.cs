using System;
using MELDADEX.APP.Common;

namespace MELDADEX.APP.DB
{

	#region common types

	/// <summary>
	/// available actions with database (bits).
	/// </summary>
	public class DatabaseAdminAction
	{
		/// <summary>
		/// emptiness.
		/// </summary>
		public const int ACTION_NONE = 0;
		/// <summary>
		/// script export.
		/// </summary>
		public const int ACTION_SCRIPT = 1;
		/// <summary>
		/// database install.
		/// </summary>
		public const int ACTION_INSTALL = 2;
		/// <summary>
		/// database remove.
		/// </summary>
		public const int ACTION_REMOVE = 3;
		/// <summary>
		/// database upgrade.
		/// </summary>
		public const int ACTION_UPGRADE = 4;

		//---------------------

		private DatabaseAdminActionEnum m_Action;
		/// <summary>
		/// Holds one of the ACTION_ constants. Each factory method below pairs an enum value with
		/// the constant of the same meaning, e.g. Upgrade with 4.
		/// </summary>
		private int m_Number;
		private string m_Title;

		//---------------------

		/// <summary>
		/// create object.
		/// </summary>
		/// <param name="action">action</param>
		/// <param name="number">number</param>
		/// <param name="title">title</param>
		public DatabaseAdminAction(DatabaseAdminActionEnum action, int number, string title)
		{
			m_Action = action;
			m_Number = number;
			m_Title = title;
		}

		//---------------------

		/// <summary>
		/// action.
		/// </summary>
		public DatabaseAdminActionEnum Action
		{
			get { return m_Action; }
		}

		/// <summary>
		/// number.
		/// </summary>
		public int Number
		{
			get { return m_Number; }
		}

		/// <summary>
		/// title.
		/// </summary>
		public string Title
		{
			get { return m_Title; }
		}

		/// <summary>
		/// override.
		/// </summary>
		public override string ToString()
		{
			// Returns the title so the action shows its localized text when listed.
			return m_Title;
		}

		//-----------------------

		/// <summary>
		/// get zero action.
		/// </summary>
		public static DatabaseAdminAction GetZeroAction()
		{
			// Titles are looked up through ResAppText on every call, so each call returns a new
			// object in the current text. GetActionList uses this one when the database is up to
			// date.
			return new DatabaseAdminAction(DatabaseAdminActionEnum.None, ACTION_NONE, ResAppText.Text("TXT_ACTION_NONE"));
		}

		/// <summary>
		/// get script action.
		/// </summary>
		public static DatabaseAdminAction GetScriptAction()
		{
			return new DatabaseAdminAction(DatabaseAdminActionEnum.Script, ACTION_SCRIPT, ResAppText.Text("TXT_ACTION_SCRIPT"));
		}

		/// <summary>
		/// get install action.
		/// </summary>
		public static DatabaseAdminAction GetInstallAction()
		{
			// Install and upgrade are both resolved by GetActionScript from the stored version, so
			// which one a caller gets depends on whether a version was found.
			return new DatabaseAdminAction(DatabaseAdminActionEnum.Install, ACTION_INSTALL, ResAppText.Text("TXT_ACTION_INSTALL"));
		}

		/// <summary>
		/// get remove action.
		/// </summary>
		public static DatabaseAdminAction GetRemoveAction()
		{
			return new DatabaseAdminAction(DatabaseAdminActionEnum.Remove, ACTION_REMOVE, ResAppText.Text("TXT_ACTION_REMOVE"));
		}

		/// <summary>
		/// get upgrade action.
		/// </summary>
		public static DatabaseAdminAction GetUpgradeAction()
		{
			return new DatabaseAdminAction(DatabaseAdminActionEnum.Upgrade, ACTION_UPGRADE, ResAppText.Text("TXT_ACTION_UPGRADE"));
		}
	}

	#endregion
}
