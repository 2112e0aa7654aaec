/*
 * Read-only name and value pair that AddParameter and CreateParameter turn into a SqlParameter,
 * with null sent as DBNull.
 */
namespace MELDADEX.APP.DB
{
    /// <summary>
    /// Sql parameter value
    /// </summary>
    /// 
    public class SqlParamValue
    {
        public readonly string Name;
        public readonly object Value;

        public SqlParamValue(string name, object value)
        {
            Name  = name;
            Value = value;
        }
    }
}
