using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace MELDADEX.APP.DB
{

	/// <summary>
	/// script executor.
	/// </summary>
	public class DatabaseAdminScriptBase
	{
		DatabaseAdminBase m_Admin;
		/// <summary>
		/// Streams are kept in the order added, which is the order Scripts returns them.
		/// </summary>
		List<Stream> m_Scripts;

		/// <summary>
		/// create script base and link it with appropriate database admin.
		/// </summary>
		/// <param name="admin"></param>
		public DatabaseAdminScriptBase(DatabaseAdminBase admin)
		{
			if (admin == null) throw new ArgumentNullException("admin");

			m_Admin = admin;
			m_Scripts = new List<Stream>();
		}

		/// <summary>
		/// linked database admin.
		/// </summary>
		public DatabaseAdminBase Admin
		{
			get { return m_Admin; }
		}

		/// <summary>
		/// script list.
		/// </summary>
		public Stream[] Scripts
		{
			// Returns a copy of the list, but the streams themselves are shared, so reading one
			// moves its position for every holder.
			get { return m_Scripts.ToArray(); }
		}

		/// <summary>
		/// add script from binary resource.
		/// </summary>
		/// <param name="dll">assembly dll</param>
		/// <param name="name">script name</param>
		public void AddScript(Assembly dll, string name)
		{
			if (dll == null) return;
			// Resource names are prefixed with the assembly name, e.g. "Setup.sql" in assembly X
			// becomes "X.Setup.sql". A name with no matching resource yields a null stream, which
			// is silently skipped.
			AddScript(dll.GetManifestResourceStream(dll.GetName().Name + "." + name));
		}

		/// <summary>
		/// add script.
		/// </summary>
		public void AddScript(Stream stream)
		{
			if (stream == null) return;
			m_Scripts.Add(stream);
		}

		/// <summary>
		/// occured before all scripts will be executed.
		/// </summary>
		public virtual void BeforeExecute(SqlDatabaseScope scope)
		{
		}

		/// <summary>
		/// occured after all scripts was successfully executed.
		/// </summary>
		public virtual void AfterExecute(SqlDatabaseScope scope)
		{
		}

		/// <summary>
		/// commit changes (and invoke notifiers if required).
		/// </summary>
		public virtual void Commit(SqlDatabaseScope scope)
		{
			// The base commit only refreshes the cached version. The install and remove executors
			// write or delete it.
			Admin.ReadVersion(scope);
		}
	}
}
