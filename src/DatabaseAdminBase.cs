using System;
using System.Collections.Generic;
using MELDADEX.APP.Common;

namespace MELDADEX.APP.DB
{

	/// <summary>
	/// database controlling support.
	/// </summary>
	public abstract class DatabaseAdminBase
	{
		/// <summary>
		/// Role slot that, combined with the module number in SysRole, forms the key under which
		/// the installed version is stored.
		/// </summary>
		private const int SYSDATA_ROLE = 1;

		//--------------------

		private ModuleDescriptor m_Module;
		private Version m_RequiredVersion;
		private Version m_CurrentVersion;
		private bool m_Checked;

		//--------------------

		/// <summary>
		/// create object.
		/// </summary>
		/// <param name="module">module</param>
		/// <param name="version">required version</param>
        /// <param name="checkver">second check (for example database vs. library version)</param>
		public DatabaseAdminBase(ModuleDescriptor module, Version version, Version checkver)
		{
			if (module == null) throw new ArgumentNullException("module");
			if (version == null) throw new ArgumentNullException("version");

            // When given, checkver must match the module version in major and minor; build and
            // revision may differ. Example: module 3.2 with checkver 3.2.7 passes, 3.1 throws.
            if (checkver != null)
            {
                if (module.Version.Major != checkver.Major ||
                    module.Version.Minor != checkver.Minor)
                    throw new ArgumentOutOfRangeException("version");
            }

			m_Module = module;
			m_RequiredVersion = version;

			// Null until ReadVersion runs, so IsInstalled and IsUpToDate both report false before
			// the first read.
			m_CurrentVersion = null;
			m_Checked = false;
		}

		//--------------------

		/// <summary>
		/// common module descriptor.
		/// </summary>
		public ModuleDescriptor Module
		{
			get { return m_Module; }
		}

		/// <summary>
		/// required version.
		/// </summary>
		public Version RequiredVersion
		{
			get { return m_RequiredVersion; }
		}

		/// <summary>
		/// current version (will return null if database is not installed).
		/// </summary>
		public Version CurrentVersion
		{
			get { return m_CurrentVersion; }
		}

		/// <summary>
		/// check status.
		/// </summary>
		public bool IsChecked
		{
			get { return m_Checked; }
		}

		/// <summary>
		/// returns true if database is installed.
		/// </summary>
		public bool IsInstalled
		{
			get { return m_CurrentVersion != null; }
		}

		/// <summary>
		/// check database version vs. software version.
		/// </summary>
		public virtual bool IsUpToDate
		{
			get
			{
				if (m_CurrentVersion == null) return false;

				// Same major and at least the required minor counts as current. Example: required
				// 2.3, stored 2.5 is up to date; stored 2.1 or 3.0 is not, so a higher major is
				// never accepted.
				return (m_CurrentVersion.Major == m_RequiredVersion.Major &&
					    m_CurrentVersion.Minor >= m_RequiredVersion.Minor);
			}
		}

		/// <summary>
		/// string error message.
		/// </summary>
		public string ErrorMessage
		{
			get
			{
				// VER2 gets only the title; VER1 gets title, required version and current version,
				// in that order.
				if (this.IsInstalled == false)
					return string.Format(ResAppText.Text("MSG_DATABASE_VER2"), m_Module.Title);

				return string.Format(ResAppText.Text("MSG_DATABASE_VER1"), m_Module.Title, m_RequiredVersion, m_CurrentVersion);
			}
		}

		//---------------------

		/// <summary>
		/// get action list.
		/// </summary>
		public virtual List<DatabaseAdminAction> GetActionList(SqlDatabaseScope scope)
		{
			List<DatabaseAdminAction> list = new List<DatabaseAdminAction>();

			// The version is read anew on every call so the offered actions reflect the database
			// as it is now.
			ReadVersion(scope);

			// Exactly one of none, upgrade or install comes first. Remove is always added last,
			// even when nothing is installed.
			if (IsUpToDate == true) list.Add(DatabaseAdminAction.GetZeroAction());
			else
			{
				if (IsInstalled == true) list.Add(DatabaseAdminAction.GetUpgradeAction());
				else list.Add(DatabaseAdminAction.GetInstallAction());
			}

			list.Add(DatabaseAdminAction.GetRemoveAction());

			return list;
		}

		//---------------------

		/// <summary>
		/// get action script.
		/// </summary>
		public abstract DatabaseAdminScriptBase GetActionScript(SqlDatabaseScope scope, int number);

		/// <summary>
		/// get action script.
		/// </summary>
		public virtual DatabaseAdminScriptBase GetActionScript(SqlDatabaseScope scope, DatabaseAdminActionEnum action)
		{
			this.ReadVersion(scope);

			switch (action)
			{
				case DatabaseAdminActionEnum.Install:
				case DatabaseAdminActionEnum.Upgrade:
					// The requested Install or Upgrade is not honored as such: the script follows
					// the stored version. An up-to-date database yields null, as do None and
					// Script.
					if (IsUpToDate == false)
					{
						if (IsInstalled == false) return GetActionScript(scope, DatabaseAdminAction.ACTION_INSTALL);
						else return GetActionScript(scope, DatabaseAdminAction.ACTION_UPGRADE);
					}
					break;
				case DatabaseAdminActionEnum.Remove:
					return GetActionScript(scope, DatabaseAdminAction.ACTION_REMOVE);
			}

			return null;
		}

		//-------------------

		/// <summary>
		/// check version (if required).
		/// </summary>
		/// <param name="scope">scop</param>
		/// <returns>returns false if versions are broken</returns>
		public bool Check(SqlDatabaseScope scope)
		{
			// Reads only once per object. Later calls reuse the cached version until ReadVersion
			// is called again.
			if (this.IsChecked == false)
			{
				ReadVersion(scope);
			}

			return IsUpToDate;
		}

		/// <summary>
		/// read version.
		/// </summary>
		public virtual void ReadVersion(SqlDatabaseScope scope)
		{
			// The version is cleared before reading, so a missing, empty or unparsable stored
			// value leaves the module reported as not installed.
			m_Checked = true;
			VersionRead(null);

			string strver = doSysAppData.ReadSafe(scope, SysRole);
			if (string.IsNullOrEmpty(strver) == true) return;

			// Version parsing throws on text without at least major and minor, such as "3". That
			// case is treated as no version.
			try { VersionRead(new Version(strver)); }
			catch {/* skip */}
		}

		/// <summary>
		/// raises version.
		/// </summary>
		protected void VersionRead(Version version)
		{
			m_CurrentVersion = version;
		}

		/// <summary>
		/// write/update database version.
		/// </summary>
		protected internal void WriteVersion(SqlDatabaseScope scope)
		{
			// Stores only major and minor, e.g. required 2.3.1 is written as "2.3". The re-read
			// then sets CurrentVersion to what was stored.
			doSysAppData.Update(scope, SysRole, RequiredVersion.ToString(2), null);
			ReadVersion(scope);
		}

		/// <summary>
		/// remove database version.
		/// </summary>
		protected internal void DeleteVersion(SqlDatabaseScope scope)
		{
			doSysAppData.Delete(scope, SysRole);
			ReadVersion(scope);
		}

		private int SysRole
		{
			// The module number is part of the key, so each module keeps its own version entry.
			get { return ObjectNumber.Create(0, m_Module.Number, 0, SYSDATA_ROLE); }
		}
	}
}
