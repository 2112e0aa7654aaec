/*
 * Models a pick-list filter on one column. An rrFilterSelection is an id and title, and
 * rrFilterSelections holds the chosen entries plus a negation flag. rrFilterSelectionsEdit is a
 * bindable working copy whose entries carry a Selected check: Copy loads it, and GetSelections
 * returns only the checked entries. GetSqlSelections reduces a selection set to the column's
 * field, relation details and an id array for query building, and ToString renders the set as
 * readable text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace MELDADEX.APP.DB
{
  [Serializable]
  public class rrFilterSelection
  {

  #region Constructors

    public rrFilterSelection(
      int id, 
      string title)
    {
      ID = id;
      Title = title;
    }

    /// <summary>
    /// Copies only ID and Title, so converting an edit entry back drops its Selected state.
    /// </summary>
    public rrFilterSelection(
      rrFilterSelection select)
    {
      ID = select.ID;
      Title = select.Title;
    }

  #endregion Constructors


  #region Data Fields

    public int ID;

    public string Title;

  #endregion Data Fields
  }

  public class rrFilterSelectionEdit : rrFilterSelection
  {

  #region Data Fields

    private bool m_Selected;

  #endregion Data Fields


  #region Constructors

    public rrFilterSelectionEdit(
      int id,
      string title)
      : base(id, title)
    {
      // New entries always start unchecked.
      m_Selected = false;
    }

    public rrFilterSelectionEdit(
      rrFilterSelection select)
      : base(select)
    {
      m_Selected = false;
    }

  #endregion Constructors


  #region Properties

    public string Name
    {
      get { return Title; }
    }

    public bool Selected
    {
      get { return m_Selected; }
      set { m_Selected = value; }
    }

  #endregion Properties
  }

  [Serializable]
  public class rrFilterSelectionsSql
  {

  #region Data Fields

    public string Field;
    public bool LogicalNot;
    public int[] Values;

    public string Table;
    public string TableKey;
    public string ForeignKey;
    public rrTableRelationType RelType;
    public string RelFilter;

  #endregion Data Fields


  #region Constructors

    /// <summary>
    /// Table, keys, relation type and relation filter are filled only when the column has a
    /// relation; otherwise they stay null and RelType keeps its default, Inner.
    /// </summary>
    public rrFilterSelectionsSql(rrTableColumn col)
    {
      if (col == null)
        throw new ArgumentNullException("column");

      Field = col.Field;
      rrTableRelation relation = col.Relation;
      if (relation != null)
      {
        Table = relation.Table;
        TableKey = relation.PrimaryKey;
        ForeignKey = relation.ForeignKey;
        RelType = relation.Type;
        RelFilter = relation.Filter;
      }
    }

  #endregion Constructors
  }

  public class rrFilterSelections : List<rrFilterSelection>
  {

  #region Data Fields

    private rrTableColumn m_Column;
    public bool LogicalNot;

  #endregion Data Fields


  #region Constructors

    public rrFilterSelections(rrTableColumn col)
    {
      m_Column = col;
    }

  #endregion Constructors


  #region Properties

    public rrTableColumn Column
    {
      get { return m_Column; }
    }

  #endregion Properties


  #region Methods

    /// <summary>
    /// Returns null when there is no column or no entry; otherwise Values lists the ids in list
    /// order, e.g. entries 7 and 3 give [7, 3].
    /// </summary>
    public rrFilterSelectionsSql GetSqlSelections()
    {
      if (m_Column == null || Count <= 0)
        return null;

      rrFilterSelectionsSql result = new rrFilterSelectionsSql(m_Column);
      result.LogicalNot = LogicalNot;
      List<int> ids = new List<int>();
      foreach (rrFilterSelection fs in this)
        ids.Add(fs.ID);

      result.Values = ids.ToArray();

      return result;
    }

    /// <summary>
    /// Example: caption Status, titles Open and Closed give "Status = Open, Closed", or "Status
    /// &lt;&gt; Open, Closed" when LogicalNot is set; no column or no entries give an empty string.
    /// </summary>
    public override string ToString()
    {
      if (m_Column == null || Count <= 0)
        return String.Empty;

      // True only before the first title, so ", " goes between titles and never before the first.
      bool b = true;
      StringBuilder s = new StringBuilder(m_Column.Caption);
      if (LogicalNot)
        s.Append(" <> ");
      else
        s.Append(" = ");

      foreach (rrFilterSelection fs in this)
      {
        if (b)
          b = false;
        else
          s.Append(", ");

        s.Append(fs.Title);
      }
      return s.ToString();
    }

  #endregion Methods
  }

  public class rrFilterSelectionsEdit : BindingList<rrFilterSelectionEdit>
  {

  #region Data Fields

    private rrTableColumn m_Column;
    public bool LogicalNot;

  #endregion Data Fields


  #region Properties

    public rrTableColumn Column
    {
      get { return m_Column; }
    }

  #endregion Properties


  #region Methods

    /// <summary>
    /// Every loaded entry starts unchecked, so GetSelections right after Copy returns an empty set
    /// until entries are checked.
    /// </summary>
    public void Copy(rrFilterSelections fs)
    {
      if (fs == null)
        throw new ArgumentNullException("filters");

      m_Column = fs.Column;
      Clear();
      foreach (rrFilterSelection f in fs)
        Add(new rrFilterSelectionEdit(f));

      LogicalNot = fs.LogicalNot;
    }

    /// <summary>
    /// Sets the column and empties the list; LogicalNot keeps its previous value.
    /// </summary>
    public void Copy(rrTableColumn column)
    {
      if (column == null)
        throw new ArgumentNullException("column");

      m_Column = column;
      Clear();
    }

    public rrFilterSelections GetSelections()
    {
      rrFilterSelections result = new rrFilterSelections(m_Column);
      result.LogicalNot = LogicalNot;
      foreach (rrFilterSelectionEdit f in this)
      {
        if (f.Selected)
          result.Add(new rrFilterSelection(f));
      }
      // When every entry is checked and the set is not negated, the result is emptied.
      // GetSqlSelections then returns null and ToString returns an empty string. Example: 3 of 3
      // checked gives an empty set, but 3 of 3 with LogicalNot keeps all three.
      if (result.Count == Count && !result.LogicalNot)
        result.Clear();

      return result;
    }

  #endregion Methods
  }
}
