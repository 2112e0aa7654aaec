using System.Data.SqlClient;
using System.Text;

namespace MELDADEX.APP.DB
{
    public static class SQLQuery
    {
        public static string WrapTableName(string name)
        {
            return name;
        }

        /// <summary>
        /// Builds a comma separated ORDER BY column list from the entries.
        /// </summary>
        /// <param name="entries">Columns to order by.</param>
        /// <returns>The column list, or null when no entries are given.</returns>
        public static string BuildOrder(rrQueryOrderEntrySql[] entries)
        {
            // An empty array yields an empty string, not null.
            if (entries == null)
                return null;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < entries.Length; i++)
            {
                if (sb.Length > 0)
                    sb.Append(", ");

                // Plain columns are qualified with A. to match the derived table alias, and
                // aliases are left bare. Entries (Number, descending) and (Select, alias) give
                // A.[Number] DESC, [Select].
                if (!entries[i].Alias)
                    sb.AppendFormat("A.[{0}]", entries[i].Column);
                else
                    sb.AppendFormat("[{0}]", entries[i].Column);

                if (entries[i].Descending)
                    sb.Append(" DESC");
            }

            return sb.ToString();
        }
    }
}
