using System;

namespace MELDADEX.APP.DB
{
  /// <summary>
  /// Table description: name, caption, key column and code column.
  /// </summary>
  [Serializable]
  public class rrTable
  {
    public rrTable(string name, string caption, string key, string keycode)
    {
      Name = name;
      Caption = caption;
      Key = key;
      KeyCode = keycode;
    }

    public string Name { get; private set; }

    public string Caption { get; private set; }

    public string Key { get; private set; }

    public string KeyCode { get; private set; }
  }

  /// <summary>
  /// Column of a table; Relation is set when the column's value lies in another table.
  /// </summary>
  [Serializable]
  public class rrTableColumn
  {
    public rrTableColumn(string name, string caption, string field, rrTableRelation relation)
    {
      Name = name;
      Caption = caption;
      Field = field;
      Relation = relation;
    }

    public string Name { get; private set; }

    public string Caption { get; private set; }

    public string Field { get; private set; }

    public rrTableRelation Relation { get; private set; }
  }

  /// <summary>
  /// Relation joined as Table ON A.[ForeignKey] = Table.[PrimaryKey].
  /// </summary>
  [Serializable]
  public class rrTableRelation
  {
    public rrTableRelation(string table, string primaryKey, string foreignKey, rrTableRelationType type, string filter)
    {
      Table = table;
      PrimaryKey = primaryKey;
      ForeignKey = foreignKey;
      Type = type;
      Filter = filter;
    }

    public string Table { get; private set; }

    public string PrimaryKey { get; private set; }

    public string ForeignKey { get; private set; }

    public rrTableRelationType Type { get; private set; }

    public string Filter { get; private set; }

    /// <summary>
    /// The name a relations string of SQLFilter.ProcessFilter uses: the table key (FID, NodeID..)
    /// upper-cased.
    /// </summary>
    public string Key
    {
      get { return ForeignKey == null ? string.Empty : ForeignKey.ToUpper(); }
    }
  }
}
