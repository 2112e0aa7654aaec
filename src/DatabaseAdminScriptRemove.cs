namespace MELDADEX.APP.DB
{
	/// <summary>
	/// script executor (for remove).
	/// </summary>
	public class DatabaseAdminScriptRemove : DatabaseAdminScriptBase
	{
		/// <summary>
		/// create object.
		/// </summary>
		public DatabaseAdminScriptRemove(DatabaseAdminBase admin)
			: base(admin)
		{
		}

		/// <summary>
		/// commit changes (and invoke notifiers if required).
		/// </summary>
		public override void Commit(SqlDatabaseScope scope)
		{
			// Deletes the stored version, so the module then reports as not installed.
			Admin.DeleteVersion(scope);
		}
	}
}
