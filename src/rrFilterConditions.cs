/*
 * Describes the filter conditions of table queries. rrFilterCondition ties a column to AND or OR
 * joining, and rrFilterConditionEdit adds a settable group number. rrFilterConditionSql carries a
 * field condition with operator, values, negation, brackets and relation parts, and
 * rrFilterConditions is a list of conditions bound to one table.
 */
using System;
using System.Collections.Generic;

namespace MELDADEX.APP.DB
{
  [Serializable]
  public class rrFilterCondition
  {

  #region Constructors

    public rrFilterCondition(
      rrTableColumn column)
    {
      Column = column;
    }

    /// <summary>
    /// Copies Column and LogicalOr. condition must not be null.
    /// </summary>
    public rrFilterCondition(
      rrFilterCondition condition)
    {
      // The copy shares the same rrTableColumn object; only the reference is copied.
      Column = condition.Column;
      LogicalOr = condition.LogicalOr;
    }

  #endregion Constructors


  #region Data Fields

    public rrTableColumn Column;

    public bool LogicalOr;

  #endregion Data Fields
  }

  public class rrFilterConditionEdit : rrFilterCondition
  {

  #region Data Fields

    /// <summary>
    /// Starts at 0 until Group is set.
    /// </summary>
    private int m_Group;

  #endregion Data Fields


  #region Constructors

    public rrFilterConditionEdit(
      rrTableColumn column)
      : base(column)
    {
    }

    public rrFilterConditionEdit(
      rrFilterCondition condition)
      : base(condition)
    {
    }

  #endregion Constructors


  #region Properties

    public int Group
    {
      get { return m_Group; }
      set { m_Group = value; }
    }

  #endregion Properties
  }

  [Serializable]
  public class rrFilterConditionSql
  {

  #region Data Fields

    public string Field;
    public rrFilterComparisionOperator Operator;
    public object Value;
    public object Value2;
    public bool LogicalOr;
    public bool LogicalNot;
    public int OpenBrackets;
    public int CloseBrackets;

    /// <summary>
    /// Table, TableKey, ForeignKey, RelType and RelFilter match the parts of an rrTableRelation:
    /// table, primary key, foreign key, type and filter.
    /// </summary>
    public string Table;
    public string TableKey;
    public string ForeignKey;
    public rrTableRelationType RelType;
    public string RelFilter;

  #endregion Data Fields
  }

  public class rrFilterConditions : List<rrFilterCondition>
  {

  #region Data Fields

    /// <summary>
    /// Set only by the constructor and never checked for null.
    /// </summary>
    private rrTable m_Table;

  #endregion Data Fields


  #region Constructors

    public rrFilterConditions(rrTable table)
    {
      m_Table = table;
    }

  #endregion Constructors


  #region Properties

    public rrTable Table
    {
      get { return m_Table; }
    }

  #endregion Properties
  }
}
