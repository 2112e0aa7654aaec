/*
 * Declares the shared vocabulary of the database layer: enumerations for record state, column
 * kinds, filter operators, relation and query kinds, admin actions, and transaction and scope
 * choices. It also declares a callback that builds a table from a key, and two interfaces through
 * which callers reach a SqlDatabase and run commands.
 */
using System.Data;

using System.Data.SqlClient;

namespace MELDADEX.APP.DB
{
  /// <summary>
  /// Members carry explicit numbers 0 to 4, so reordering them keeps stored integers stable, and
  /// default(DataRecState) is Unchanged.
  /// </summary>
  public enum DataRecState
  {

    Unchanged = 0,

    Detached = 1,

    Added = 2,

    Modified = 3,

    Deleted = 4

  };

  public enum rrTableColumnType
  {

    Text,

    Code,

    Integer,

    Decimal,

    Option,

    Boolean,

    Date,

    Time,

    DateTime,

    NText
  }

  public enum rrFilterComparisionOperator
  {
    Equals,
    NotEquals,
    LessThan,
    LessThanOrEqualTo,
    GreaterThan,
    GreaterThanOrEqualTo,
    Between,
    Blank,
    StartsWith,
    Contains,
    EndsWith,
    Match,
    Similar
  };

  public enum rrFilterLogicOperator
  {

    AND,

    OR,

    NOT,

  }

  public enum rrTableRelationType
  {

    Inner,

    Outer,

    Exists,
  };

  public enum rrFilterQueryType
  {
    None,

    Filter,

    Select,

    Manual
  }

  public delegate rrTable rrTableBuilder(string key);

  public enum DatabaseAdminActionEnum
  {
    None,
    Script,
    Install,
    Remove,
    Upgrade,
    Other
  }

  public enum SqlDatabaseTranManager
  {

    Default,

    Sql,

    System
  };

  public enum SqlDatabaseScopeType
  {

    Default,

    Private,

    Shared
  };

  public interface IDatabaseContext
  {

    SqlDatabase Database
    {

      get;
    }
  }

  public interface ISqlDatabaseScope
  {

    SqlDatabase Database
    {

      get;
    }

    SqlDatabaseScopeType Type
    {

      get;
    }

    /// <summary>
    /// Each operation comes in two forms: one runs a prepared SqlCommand, the other takes a command
    /// type and text.
    /// </summary>
    SqlDataReader ExecuteReader(SqlCommand command);

    SqlDataReader ExecuteReader(CommandType commandType, string commandText);

    object ExecuteScalar(SqlCommand command);

    object ExecuteScalar(CommandType commandType, string commandText);

    int ExecuteNonQuery(SqlCommand command);

    int ExecuteNonQuery(CommandType commandType, string commandText);
  }
}
