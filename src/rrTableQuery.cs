using System;

namespace MELDADEX.APP.DB
{
  /// <summary>
  /// What a select of a table is built from: its name and key, its filters, paging and order.
  /// </summary>
  [Serializable]
  public class rrTableQuery
  {
    public rrTableQuery(string name, string key)
    {
      Name = name;
      Key = key;
    }

    public string Name { get; set; }

    public string Key { get; set; }

    public string BaseFilter { get; set; }

    public rrFilterConditionSql[] SystFilters { get; set; }

    public rrFilterConditionSql[] UserFilters { get; set; }

    public rrFilterSelectionsSql SelectFilter { get; set; }

    public int MaxRecords { get; set; }

    public string TableIndex { get; set; }

    public rrQueryOrderEntrySql[] SortOrder { get; set; }
  }

  /// <summary>
  /// The select list of a query with its extra joins, filter, order and parameters.
  /// </summary>
  [Serializable]
  public class rrSelectQuery
  {
    public rrSelectQuery(string select)
    {
      Select = select;
    }

    public string Select { get; set; }

    public string Related { get; set; }

    public string Join { get; set; }

    public string Filter { get; set; }

    public string Order { get; set; }

    public SqlParamValue[] Parameters { get; set; }
  }

  /// <summary>
  /// One ORDER BY entry; Alias names a select-list alias instead of a column of A.
  /// </summary>
  [Serializable]
  public class rrQueryOrderEntrySql
  {
    public rrQueryOrderEntrySql(string column, bool descending)
    {
      Column = column;
      Descending = descending;
    }

    public string Column { get; set; }

    public bool Descending { get; set; }

    public bool Alias { get; set; }
  }
}
