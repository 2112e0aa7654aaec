/*
 * Runs the store module against one database, taken from the first argument or DefaultConnection.
 * StoreAdmin decides whether the schema must be installed and supplies the script for it, and Main
 * runs that script. Main then adds a role and lists the roles, takes an invoice number in its own
 * scope, and reads one page of roles through TableSelectBuilder. AppSettings.Database is set first
 * because every later step uses it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using MELDADEX.APP.Common;
using MELDADEX.APP.Core.Shared;

namespace MELDADEX.APP.DB.Example
{
    /// <summary>
    /// The store module's database admin: the install script is the library's Schema.sql.
    /// </summary>
    public class StoreAdmin : DatabaseAdminBase
    {
        public StoreAdmin()
            : base(new ModuleDescriptor(1, "Store", new Version(1, 0)), new Version(1, 0), null)
        {
        }

        public override DatabaseAdminScriptBase GetActionScript(SqlDatabaseScope scope, int number)
        {
            // Removal returns at once; any other action number gets a DatabaseAdminScriptInstall.
            if (number == DatabaseAdminAction.ACTION_REMOVE) return new DatabaseAdminScriptRemove(this);

            DatabaseAdminScriptInstall script = new DatabaseAdminScriptInstall(this);
            // Only the install action adds Schema.sql, which AddScript takes from the assembly
            // holding SqlDatabase; other actions get an install object with no script.
            if (number == DatabaseAdminAction.ACTION_INSTALL) script.AddScript(typeof(SqlDatabase).Assembly, "Schema.sql");
            return script;
        }
    }

    /// <summary>
    /// Installs the schema when missing, then adds a role, lists the roles, takes the next invoice
    /// number and reads a page of roles.
    /// </summary>
    public static class Program
    {
        public const string DefaultConnection = "Data Source=127.0.0.1,1433;Initial Catalog=Store;User ID=sa;Password=any";

        public static int Main(string[] args)
        {
            AppSettings.Database = new SqlDatabase(args.Length > 0 ? args[0] : DefaultConnection);
            SqlDatabaseScope scope = AppSettings.Database.DefaultScope;

            StoreAdmin admin = new StoreAdmin();
            if (!admin.Check(scope))
            {
                DatabaseAdminAction action = admin.GetActionList(scope)[0];
                DatabaseAdminScriptBase script = admin.GetActionScript(scope, action.Action);
                // Each stream is read whole and sent as one text command, in list order, and
                // Commit follows all of them.
                foreach (Stream stream in script.Scripts)
                    using (StreamReader reader = new StreamReader(stream))
                        scope.ExecuteNonQuery(CommandType.Text, reader.ReadToEnd());
                script.Commit(scope);
                Console.WriteLine(action.Title + ": version " + admin.CurrentVersion);
            }

            doSysAppRole roles = new doSysAppRole();
            // The code comes from the current time, so 14:05:09 gives R140509, and runs in
            // different seconds add distinct codes.
            dorSysAppRole role = new dorSysAppRole { Code = "R" + DateTime.Now.ToString("HHmmss"), Name = "Example role", AppID = 1, RecState = DataRecState.Added };
            roles.Update(scope, role);
            Console.WriteLine("Added role " + role.Code + " with ID " + role.ID);
            foreach (dorSysAppRole r in doSysAppRole.Select(scope, 0))
                Console.WriteLine("  role " + r.ID + " " + r.Code + " " + r.Name);

            using (SqlDatabaseScope tran = AppSettings.Database.CreateScope(true))
            {
                // The insert runs only when no row with ID 1 exists, so repeated runs add no
                // second series; GetNextNumber reads series 1.
                SqlCommand series = AppSettings.Database.GetSqlStringCommand(
                    "IF NOT EXISTS (SELECT * FROM RR_NumberSeries WHERE ID = 1) INSERT INTO RR_NumberSeries (Prefix, NoOfDigit) VALUES (@Prefix, @Digits)");
                AppSettings.Database.AddParameter(series, "@Prefix", "INV");
                AppSettings.Database.AddParameter(series, "@Digits", (byte)5);
                tran.ExecuteNonQuery(series);
                Console.WriteLine("Next invoice number: " + Helper.GetNextNumber(tran, 1));
                // Commit is reached only if both statements above succeed, because an exception
                // leaves the using block first.
                tran.Commit();
            }

            rrTableQuery query = new rrTableQuery(doSysAppRole.TABLE_NAME, "ID") { MaxRecords = 5, SortOrder = new[] { new rrQueryOrderEntrySql("Code", true) } };
            rrSelectQuery select = new rrSelectQuery("A.ID, A.Code") { Filter = "A.AppID = @App", Parameters = new[] { new SqlParamValue("App", 1) } };
            TableSelectBuilder builder = new TableSelectBuilder(scope, query, 0);
            Console.WriteLine("First page of roles of app 1 (" + builder.CountPages(select, query.MaxRecords) + " pages):");
            int pages, page;
            // Page 0 is the first page, and the command built here is the one ExecuteReader runs
            // next.
            builder.BuildPaging(select, 0, null, out pages, out page);
            using (SmartDataReader reader = new SmartDataReader(scope.ExecuteReader(builder.Command)))
                while (reader.Read())
                    Console.WriteLine("  " + reader.GetInt32("ID") + " " + reader.GetString("Code"));

            return 0;
        }
    }
}
