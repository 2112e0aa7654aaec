namespace MELDADEX.APP.DB
{
	/// <summary>
	/// script executor (for install/upgrade).
	/// </summary>
	public class DatabaseAdminScriptInstall : DatabaseAdminScriptBase
	{
		/// <summary>
		/// create object.
		/// </summary>
		public DatabaseAdminScriptInstall(DatabaseAdminBase admin)
			: base(admin)
		{
		}

		/// <summary>
		/// commit changes (and invoke notifiers if required).
		/// </summary>
		public override void Commit(SqlDatabaseScope scope)
		{
			// Records the required version as installed, then re-reads it.
			Admin.WriteVersion(scope);
		}
	}
}
