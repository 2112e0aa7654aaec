/*
 * Holds an editable, bindable copy of a table's filter conditions. Copy either loads it from an
 * rrFilterConditions set or empties it for a table. GetFilters turns the edited rows back into a
 * new rrFilterConditions for the same table. Both Copy overloads end by recomputing the Group
 * marks.
 */
using System;
using System.ComponentModel;

namespace MELDADEX.APP.DB
{
  public class rrFilterConditionsEdit : BindingList<rrFilterConditionEdit>
  {

  #region Data Fields

    private rrTable m_Table;

  #endregion Data Fields


  #region Constructors

    public rrFilterConditionsEdit()
    {
    }

  #endregion Constructors


  #region Properties

    public rrTable Table
    {
      get { return m_Table; }
    }

  #endregion Properties


  #region Methods

    public void Copy(rrFilterConditions fs)
    {
      if (fs == null)
        throw new ArgumentNullException("filters");

      m_Table = fs.Table;
      Clear();
      foreach (rrFilterCondition f in fs)
        Add(new rrFilterConditionEdit(f));

      CalcGroups();
    }

    public void Copy(rrTable table)
    {
      if (table == null)
        throw new ArgumentNullException("table");

      m_Table = table;
      Clear();
      CalcGroups();
    }

    public rrFilterConditions GetFilters()
    {
      rrFilterConditions result = new rrFilterConditions(m_Table);
      foreach (rrFilterConditionEdit f in this)
        result.Add(new rrFilterCondition(f));

      return result;
    }

    /// <summary>
    /// Marks where OR groups start: the first row gets 1, each later row gets 2 when it is
    /// OR-joined and names a different column than the row before, otherwise 0; returns the group
    /// count. Example: A, OR A, OR B gives 1, 0, 2 and returns 2.
    /// </summary>
    public int CalcGroups()
    {
      if (Count == 0)
        return 0;

      rrFilterConditionEdit fg = this[0];
      rrFilterConditionEdit fx = fg;
      int group = 1;
      int count = 1;
      if (fg.Group != group)
        fg.Group = group;
      int i = 1;
      while (i < Count)
      {
        rrFilterConditionEdit f = this[i];
        group = 0;
        if (f.LogicalOr && f.Column.Name.CompareTo(fx.Column.Name) != 0)
        {
          group = 2;
          count++;
        }
        fx = f;
        if (f.Group != group)
          f.Group = group;

        i++;
      }
      return count;
    }

  #endregion Methods
  }
}
