/*
 * Builds T-SQL SELECT statements for one table described by an rrTableQuery and writes each into a
 * single SqlCommand, which every Build method overwrites, text and parameters alike. Each
 * statement combines the caller's rrSelectQuery (columns, joins, filter, order, extra parameters)
 * with the joins, filter and parameters of a ResourceFilter that the constructor creates once. The
 * main table is always aliased A, so caller fragments can refer to A.column. MaxRecords drives
 * paging: the first page is capped with SET ROWCOUNT, later pages use a ROW_NUMBER window, and
 * CountPages and FindPage run scalar queries through the scope to count pages or locate a value.
 * Because those two leave their own query in Command once they run it, the select has to be built
 * after them, as BuildPaging does with FindPage.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace MELDADEX.APP.DB
{
    /// <summary>
    /// TableSelectBuilder: Builds a SqlCommand for a selecting records from a table
    /// </summary>
    public partial class TableSelectBuilder
    {
        #region Declarations
        /// <summary>
        /// Name of the parameter that the BuildSingle overloads bind the requested ID to and
        /// compare against the key column.
        /// </summary>
        private const string ID_PARAM = "@ID";

        /// <summary>
        /// Supplies the Database that creates the command, reports the SQL2005 flag and adds caller
        /// parameters, and runs the count and page-position queries through ExecuteScalar.
        /// </summary>
        private ISqlDatabaseScope _scope;
        /// <summary>
        /// Table settings read by the builds: the key column, MaxRecords as the page size, the
        /// default SortOrder and the optional TableIndex hint.
        /// </summary>
        private rrTableQuery _q;
        /// <summary>
        /// Created once per builder, so its joins, filter and parameters are shared by every build
        /// that uses it; each such build first calls AddRelatedTo or ResetRelatedTo on it and only
        /// then reads Joins, Filter and Params.
        /// </summary>
        private ResourceFilter _rf;
        /// <summary>
        /// The one command all builds write into; each build replaces CommandText and clears
        /// Parameters, so only the latest build's statement remains.
        /// </summary>
        private SqlCommand _cmd;
        /// <summary>
        /// Wrapped name of the main table, emitted in FROM clauses with alias A; it can be replaced
        /// through Table, while the key and paging settings still come from the query given to the
        /// constructor.
        /// </summary>
        private string _table;
        #endregion

        /// <summary>
        /// The sql command built
        /// </summary>
        public SqlCommand Command
        {
            get { return _cmd; }
        }

        /// <summary>
        /// Whether using the paging mechanism to present the records
        /// </summary>
        public bool PagingEnabled
        {
            get
            {
                // BuildSelect tests MaxRecords alone, so its ROWCOUNT cap applies even when this
                // flag is false; CountPages, FindPage and BuildPaging use this property instead.
                if (_scope.Database.SQL2005)
                    return _q.MaxRecords > 0;
                return false;
            }
        }

        /// <summary>
        /// TableSelectBuilder constructor
        /// </summary>
        public TableSelectBuilder(ISqlDatabaseScope scope, rrTableQuery query, int ID)
            : this(scope, query, ID <= 0)
        {
        }

        /// <summary>
        /// TableSelectBuilder constructor
        /// </summary>
        public TableSelectBuilder(ISqlDatabaseScope scope, rrTableQuery query, bool userfilt)
        {
            // Both arguments are checked up front because every build dereferences the scope and
            // the query settings.
            if (scope == null) throw new ArgumentNullException("scope");
            if (query == null) throw new ArgumentNullException("query");

            _scope = scope;
            _q = query;
            // When the int ID constructor is used, userfilt is true only for an ID of zero or
            // less, that is, when no positive single record is asked for.
            _rf = new ResourceFilter(query, userfilt);
            // The command comes from the database object rather than being created directly, and
            // the builder keeps it for its whole life.
            _cmd = scope.Database.GetSqlStringCommand();
            _table = SQLQuery.WrapTableName(query.Name);
        }

        /// <summary>
        /// Table name
        /// </summary>
        public string Table
        {
            get { return _table; }
            // Assigning a new name affects only builds made afterwards; text already in Command is
            // not rebuilt.
            set { _table = value; }
        }

        /// <summary>
        /// Builds a sql query based on rrSelectQuery object
        /// </summary>
        /// <param name="select">The rrSelectQuery object to build the query from</param>
        /// <param name="ID">Param value if caller requests a single record.</param>
        public void Build(rrSelectQuery select, int ID)
        {
            // Any non-zero ID, negative ones included, is treated here as a single-record request;
            // BuildPaging instead sends only positive IDs to BuildSingle and reads zero or
            // negative ones as page numbers.
            if (ID != 0)
            {
                BuildSingle(select, ID);
                return;
            }
            BuildSelect(select);
        }

        /// <summary>
        /// Builds a sql query based on rrSelectQuery object
        /// </summary>
        /// <param name="select">The rrSelectQuery object to build the query from</param>
        /// <param name="ID">Param value if caller requests a single record.</param>
        public void BuildSingle(rrSelectQuery select, int ID)
        {
            if (select == null)
                throw new ArgumentNullException("select");
            // An empty column list is rejected, since the statement would otherwise start with a
            // bare SELECT.
            if (string.IsNullOrEmpty(select.Select))
                throw new ArgumentNullException("select.select");

            // select.Related is registered with the shared filter before its Joins, Filter and
            // Params are read below.
            _rf.AddRelatedTo(select.Related);

            // Build a query like:
            // SELECT A.Column1, A,Column2
            // FROM Table1 AS A
            // WHERE (A.[ID] = @ID)
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT " + select.Select + " ");
            sb.AppendFormat("FROM {0} AS A {1} {2}", _table, select.Join, _rf.Joins);
            // The key comparison comes first so that the resource filter and the caller filter can
            // each be appended with a leading AND.
            sb.AppendFormat("WHERE (A.[{0}] = {1}) ", _q.Key, ID_PARAM);
            if (!string.IsNullOrEmpty(_rf.Filter))
                sb.AppendFormat("AND {0} ", _rf.Filter);
            // select.Filter is wrapped in parentheses so that an OR inside it cannot widen the key
            // match; _rf.Filter is appended as it comes.
            if (!string.IsNullOrEmpty(select.Filter))
                sb.AppendFormat("AND ({0}) ", select.Filter);
            _cmd.CommandText = sb.ToString();

            // Clearing is needed because _cmd is reused: parameters from an earlier build would
            // otherwise remain, and a SqlParameter can belong to only one collection at a time.
            _cmd.Parameters.Clear();
            // The ID is bound as a parameter, not formatted into the text; the order of adding
            // does not matter because SqlClient matches parameters by name.
            _cmd.Parameters.Add(new SqlParameter(ID_PARAM, ID));
            foreach (SqlParameter p in _rf.Params)
                _cmd.Parameters.Add(p);

            // Caller parameters are optional and a null list adds none; each SqlParamValue goes
            // through the database object rather than being added directly.
            if (select.Parameters != null)
            {
                foreach (SqlParamValue pv in select.Parameters)
                    _scope.Database.AddParameter(_cmd, pv);
            }
        }
        
        /// <summary>
        /// Build a single select query based on relation between two tables
        /// </summary>
        public void BuildSingle(rrSelectQuery select, int ID, rrTableQuery query, rrTableRelation rel)
        {
            if (select == null)
                throw new ArgumentNullException("select");
            if (string.IsNullOrEmpty(select.Select))
                throw new ArgumentNullException("select.select");
            if (query == null)
                throw new ArgumentNullException("query");
            if (rel == null)
                throw new ArgumentNullException("relation");

            // Here the filter is reset instead of being given select.Related; its joins, filter
            // and parameters go only into the inner subquery over this builder's table.
            _rf.ResetRelatedTo();

            // Build enumerable query by authorized records;
            StringBuilder sb = new StringBuilder();
            // The inner query returns rel.PrimaryKey for rows of this table whose key equals @ID
            // and that pass the resource filter.
            sb.AppendFormat("SELECT A.[{0}] ", rel.PrimaryKey);
            sb.AppendFormat("FROM {0} AS A {1}", _table, _rf.Joins);
            sb.AppendFormat("WHERE (A.[{0}] = {1}) ", _q.Key, ID_PARAM);
            if (!string.IsNullOrEmpty(_rf.Filter))
                sb.AppendFormat("AND {0} ", _rf.Filter);

            StringBuilder sb1 = new StringBuilder();
            // The outer query reads from the related table named by query, not from _table, but
            // still aliases it A, so select.Select and select.Join refer to that table.
            sb1.AppendFormat("SELECT {0} ", select.Select);
            sb1.AppendFormat("FROM {0} AS A {1} ",
                SQLQuery.WrapTableName(query.Name), select.Join);
            // With Inner, only related rows whose ForeignKey matches a PrimaryKey from the
            // subquery are returned; with Outer, every related row is returned and B's column is
            // NULL where nothing matches.
            switch (rel.Type)
            {
                case rrTableRelationType.Outer:
                    sb1.Append("LEFT OUTER JOIN ");
                    break;
                case rrTableRelationType.Exists:
                    throw new NotImplementedException("relation");
                case rrTableRelationType.Inner:
                    sb1.Append("INNER JOIN ");
                    break;
            }
            // Note the placeholder order: {2} is the ForeignKey on A and {1} the PrimaryKey on B.
            // For example, PrimaryKey ID and ForeignKey OwnerID give ON A.[OwnerID] = B.[ID].
            sb1.AppendFormat("({0}) AS B ON A.[{2}] = B.[{1}] ",
                sb.ToString(), rel.PrimaryKey, rel.ForeignKey);

            // Build the select query:
            string f = query.BaseFilter;
            // The related table's BaseFilter and select.Filter are combined, each in parentheses
            // when both exist; for example, Active = 1 and Kind = 2 give (Active = 1) AND (Kind =
            // 2), and a lone filter is used bare.
            if (!string.IsNullOrEmpty(select.Filter))
                f = string.IsNullOrEmpty(f) ? select.Filter :
                    string.Format("({0}) AND ({1})", f, select.Filter);

            if (!string.IsNullOrEmpty(f))
                sb1.AppendFormat("WHERE {0} ", f);
            string o = select.Order;
            // Without a caller order the related table's own SortOrder is used; if that yields
            // nothing, the statement has no ORDER BY.
            if (string.IsNullOrEmpty(o))
                o = SQLQuery.BuildOrder(query.SortOrder);

            if (!string.IsNullOrEmpty(o))
                sb1.AppendFormat("ORDER BY {0} ", o);
            _cmd.CommandText = sb1.ToString();
            
            // The resource parameters are still added because the inner subquery uses the resource
            // filter.
            _cmd.Parameters.Clear();
            _cmd.Parameters.Add(new SqlParameter(ID_PARAM, ID));
            foreach (SqlParameter p in _rf.Params)
                _cmd.Parameters.Add(p);

            if (select.Parameters != null)
            {
                foreach (SqlParamValue pv in select.Parameters)
                    _scope.Database.AddParameter(_cmd, pv);
            }
        }

        /// <summary>
        /// Build a single select query based on relation between two tables
        /// </summary>
        public void BuildSingle(rrSelectQuery select, int ID, rrTableQuery query)
        {
            if (select == null)
                throw new ArgumentNullException("select");
            if (string.IsNullOrEmpty(select.Select))
                throw new ArgumentNullException("select.select");
            if (query == null)
                throw new ArgumentNullException("query");

            // Reads one record of the related table by that table's own Key. Unlike the other
            // builds, it adds no ResourceFilter joins, filter or parameters, so only
            // query.BaseFilter and select.Filter limit the result.
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT " + select.Select + " ");
            sb.AppendFormat("FROM {0} AS A {1} ",
                SQLQuery.WrapTableName(query.Name), select.Join);
            sb.AppendFormat("WHERE (A.[{0}] = {1}) ", query.Key, ID_PARAM);
            // Both filters are parenthesised and joined with AND after the key match, so neither
            // can widen it.
            if (!string.IsNullOrEmpty(query.BaseFilter))
                sb.AppendFormat("AND ({0}) ", query.BaseFilter);
            if (!string.IsNullOrEmpty(select.Filter))
                sb.AppendFormat("AND ({0}) ", select.Filter);
            _cmd.CommandText = sb.ToString();

            _cmd.Parameters.Clear();
            _cmd.Parameters.Add(new SqlParameter(ID_PARAM, ID));

            if (select.Parameters != null)
            {
                foreach (SqlParamValue pv in select.Parameters)
                    _scope.Database.AddParameter(_cmd, pv);
            }
        }

        /// <summary>
        /// Build a select query based on selecting all the records in the table
        /// </summary>
        public void BuildSelect(rrSelectQuery select)
        {
            if (select == null)
                throw new ArgumentNullException("select");
            if (string.IsNullOrEmpty(select.Select))
                throw new ArgumentNullException("select.select");

            _rf.AddRelatedTo(select.Related);

            // Note: We are selecting all to get the rows drawn in grid.
            // If the filter available then we will change into the filtered list.
            StringBuilder sb = new StringBuilder();

            // Here paging depends only on MaxRecords. A positive value wraps the statement in SET
            // ROWCOUNT, so only the first MaxRecords rows in sort order come back, which is page
            // 0.
            bool pagingEnabled = _q.MaxRecords > 0;
            if (pagingEnabled)
            {
                // For example, MaxRecords 50 gives SET ROWCOUNT 50 ; SELECT ... ORDER BY ...; SET
                // ROWCOUNT 0 as one batch.
                sb.AppendFormat("SET ROWCOUNT {0} ; ", _q.MaxRecords);
            }

            sb.Append("SELECT " + select.Select + " ");
            sb.AppendFormat("FROM {0} AS A ", _table);
            // The index hint goes directly after the table alias, where T-SQL expects a table
            // hint, and is used only when the result is capped.
            if (pagingEnabled && !string.IsNullOrEmpty(_q.TableIndex))
            {
                sb.AppendFormat("WITH ( INDEX( {0} ) ) ", _q.TableIndex);
            }

            // Caller joins come before the resource joins, both after the main table.
            sb.AppendFormat("{0} {1}", select.Join, _rf.Joins);

            // The resource filter stays unparenthesised and the caller's filter is wrapped; for
            // example, X and A.Kind = 2 give X AND (A.Kind = 2).
            string filter = _rf.Filter;
            if (!string.IsNullOrEmpty(select.Filter))
                filter = string.IsNullOrEmpty(filter) ? select.Filter :
                    string.Format("{0} AND ({1})", filter, select.Filter);

            if (!string.IsNullOrEmpty(filter))
                sb.AppendFormat("WHERE {0} ", filter);

            string order = select.Order;
            if (string.IsNullOrEmpty(order))
                order = SQLQuery.BuildOrder(_q.SortOrder);

            // ORDER BY 1 sorts by the first selected column, so the capped rows still come in a
            // defined order when neither select.Order nor SortOrder supplies one.
            if (string.IsNullOrEmpty(order))
                sb.Append("ORDER BY 1");
            else
                sb.AppendFormat("ORDER BY {0} ", order);

            if (pagingEnabled)
            {
                // SET ROWCOUNT lasts for the session, so setting it back to 0 stops later
                // statements on the same connection from being capped.
                sb.Append("; SET ROWCOUNT 0");
            }
            _cmd.CommandText = sb.ToString();

            // No @ID parameter here; only the resource and caller parameters are bound.
            _cmd.Parameters.Clear();
            foreach (SqlParameter p in _rf.Params)
                _cmd.Parameters.Add(p);

            if (select.Parameters != null)
            {
                foreach (SqlParamValue pv in select.Parameters)
                    _scope.Database.AddParameter(_cmd, pv);
            }
        }

        /// <summary>
        /// Build a select query to select all the records from the specified table
        /// </summary>
        public void BuildSelect(rrSelectQuery select, bool flag)
        {
            if (select == null)
                throw new ArgumentNullException("select");
            if (string.IsNullOrEmpty(select.Select))
                throw new ArgumentNullException("select.select");

            _rf.AddRelatedTo(select.Related);

            // Note: We are selecting all to get the rows drawn in grid.
            // If the filter available then we will change into the filtered list.
            StringBuilder sb = new StringBuilder();

            // Builds the same statement and parameters as the one-argument BuildSelect, step for
            // step.
            bool pagingEnabled = _q.MaxRecords > 0;
            if (pagingEnabled)
            {
                sb.AppendFormat("SET ROWCOUNT {0} ; ", _q.MaxRecords);
            }

            sb.Append("SELECT " + select.Select + " ");
            sb.AppendFormat("FROM {0} AS A ", _table);
            if (pagingEnabled && !string.IsNullOrEmpty(_q.TableIndex))
            {
                sb.AppendFormat("WITH ( INDEX( {0} ) ) ", _q.TableIndex);
            }

            sb.AppendFormat("{0} {1}", select.Join, _rf.Joins);

            string filter = _rf.Filter;
            if (!string.IsNullOrEmpty(select.Filter))
                filter = string.IsNullOrEmpty(filter) ? select.Filter :
                    string.Format("{0} AND ({1})", filter, select.Filter);

            if (!string.IsNullOrEmpty(filter))
                sb.AppendFormat("WHERE {0} ", filter);

            string order = select.Order;
            if (string.IsNullOrEmpty(order))
                order = SQLQuery.BuildOrder(_q.SortOrder);

            if (string.IsNullOrEmpty(order))
                sb.Append("ORDER BY 1");
            else
                sb.AppendFormat("ORDER BY {0} ", order);

            if (pagingEnabled)
            {
                sb.Append("; SET ROWCOUNT 0");
            }
            _cmd.CommandText = sb.ToString();

            _cmd.Parameters.Clear();
            foreach (SqlParameter p in _rf.Params)
                _cmd.Parameters.Add(p);

            if (select.Parameters != null)
            {
                foreach (SqlParamValue pv in select.Parameters)
                    _scope.Database.AddParameter(_cmd, pv);
            }
        }
        
        /// <summary>
        /// Build a select query to select a record based on outer join of the two tables
        /// </summary>
        public void BuildSelect(rrSelectQuery select, rrTableQuery query, rrTableRelation rel)
        {
            if (select == null)
                throw new ArgumentNullException("select");
            if (string.IsNullOrEmpty(select.Select))
                throw new ArgumentNullException("select.select");
            if (query == null)
                throw new ArgumentNullException("query");
            if (rel == null)
                throw new ArgumentNullException("relation");

            // The filter is reset and applied only inside the key subquery, which here returns the
            // PrimaryKey of every row of this table that passes it, not of one record.
            _rf.ResetRelatedTo();

            // Build enumerable query by authorized records;
            StringBuilder sb = new StringBuilder();
            bool pagingEnabled = _q.MaxRecords > 0;

            sb.AppendFormat("SELECT A.[{0}] ", rel.PrimaryKey);
            sb.AppendFormat("FROM {0} AS A ", _table);
            // The index hint, when used, applies to this builder's table inside the subquery, not
            // to the related table.
            if (pagingEnabled && !string.IsNullOrEmpty(_q.TableIndex))
            {
                sb.AppendFormat("WITH ( INDEX( {0} ) ) ", _q.TableIndex);
            }
            sb.Append(_rf.Joins);
            if (!string.IsNullOrEmpty(_rf.Filter))
                sb.AppendFormat("WHERE {0} ", _rf.Filter);

            // Build query like following:
            // SELECT Table1.ColumnA, Table1.ColumnB
            // FROM Table1 
            // LEFT OUTER JOIN (SELECT B.ID FROM Table2 AS B WHERE B.UserID = @UserID) AS C
            // ON Table1.ID = C.ID
            // ORDER BY ColumnA ASC
            StringBuilder sb1 = new StringBuilder();
            // The ROWCOUNT cap wraps the whole outer statement, so it limits the joined result,
            // not the subquery alone.
            if (pagingEnabled)
            {
                sb1.AppendFormat("SET ROWCOUNT {0} ; ", _q.MaxRecords);
            }
            sb1.AppendFormat("SELECT {0} ", select.Select);
            sb1.AppendFormat("FROM {0} AS A {1} ",
                SQLQuery.WrapTableName(query.Name), select.Join);
            switch (rel.Type)
            {
                case rrTableRelationType.Outer:
                    sb1.Append("LEFT OUTER JOIN ");
                    break;
                case rrTableRelationType.Exists:
                    throw new NotImplementedException();
                case rrTableRelationType.Inner:
                    sb1.Append("INNER JOIN ");
                    break;
            }
            sb1.AppendFormat("({0}) AS B ON A.[{2}] = B.[{1}] ",
                sb.ToString(), rel.PrimaryKey, rel.ForeignKey);
            string f = query.BaseFilter;
            if (!string.IsNullOrEmpty(select.Filter))
                f = string.IsNullOrEmpty(f) ? select.Filter :
                    string.Format("({0}) AND ({1})", f, select.Filter);

            if (!string.IsNullOrEmpty(f))
                sb1.AppendFormat("WHERE {0} ", f);
            string s = string.IsNullOrEmpty(select.Order) ? 
                SQLQuery.BuildOrder(query.SortOrder) : select.Order;
            // Rows are sorted by the foreign key first, so rows sharing a ForeignKey value come
            // out next to each other; for example, OwnerID with order A.Name gives ORDER BY
            // A.[OwnerID], A.Name.
            if (string.IsNullOrEmpty(s))
                sb1.AppendFormat("ORDER BY A.[{0}] ", rel.ForeignKey);
            else
                sb1.AppendFormat("ORDER BY A.[{0}], {1} ", rel.ForeignKey, s);
            if (pagingEnabled)
            {
                sb1.Append("; SET ROWCOUNT 0");
            }
            _cmd.CommandText = sb1.ToString();
            
            _cmd.Parameters.Clear();
            foreach (SqlParameter p in _rf.Params)
                _cmd.Parameters.Add(p);

            if (select.Parameters != null)
            {
                foreach (SqlParamValue pv in select.Parameters)
                    _scope.Database.AddParameter(_cmd, pv);
            }
        }

        /// <summary>
        /// Build a query to select the records from the table
        /// </summary>
        public void BuildQuery(rrSelectQuery select)
        {
            if (select == null)
                throw new ArgumentNullException("select");
            if (string.IsNullOrEmpty(select.Select))
                throw new ArgumentNullException("select.select");
            _rf.AddRelatedTo(select.Related);

            // Note: We're selecting all to get the rows drawn in grid.
            // If the filter available then we will change into the filtered list.
            StringBuilder sb = new StringBuilder();
            // Unlike BuildSelect, there is no ROWCOUNT cap, no index hint and no fallback to
            // SortOrder or ORDER BY 1: the statement is ordered only when select.Order is set.
            sb.Append("SELECT " + select.Select + " ");
            sb.AppendFormat("FROM {0} AS A {1} {2}",
                _table, select.Join, _rf.Joins);
            string f = _rf.Filter;
            if (!string.IsNullOrEmpty(select.Filter))
                f = string.IsNullOrEmpty(f) ? select.Filter :
                    string.Format("{0} AND ({1})", f, select.Filter);
            if (!string.IsNullOrEmpty(f))
                sb.AppendFormat("WHERE {0} ", f);
            if (!string.IsNullOrEmpty(select.Order))
                sb.AppendFormat("ORDER BY {0} ", select.Order);
            _cmd.CommandText = sb.ToString();

            _cmd.Parameters.Clear();
            foreach (SqlParameter p in _rf.Params)
                _cmd.Parameters.Add(p);

            if (select.Parameters != null)
            {
                foreach (SqlParamValue pv in select.Parameters)
                    _scope.Database.AddParameter(_cmd, pv);
            }
        }

        /// <summary>
        /// Build a select query to load records for a page
        /// </summary>
        public void BuildPage(rrSelectQuery select, int page)
        {
            if (select == null)
                throw new ArgumentNullException("select");
            if (string.IsNullOrEmpty(select.Select))
                throw new ArgumentNullException("select.select");

            // page is zero-based and max is the page size; this method does not test
            // PagingEnabled, and BuildPaging checks it before calling.
            int max = _q.MaxRecords;
            string key = _q.Key;
            string order = select.Order;
            if (string.IsNullOrEmpty(order))
                order = SQLQuery.BuildOrder(_q.SortOrder);
            // The fallback order 1 is also placed inside the ROW_NUMBER window below.
            if (string.IsNullOrEmpty(order))
                order = "1";

            // The filter is reset, so select.Related is not registered for page queries.
            _rf.ResetRelatedTo();

            // A query of the style:
            // SELECT * from Table1 AS A 
            // INNER JOIN ( SELECT [ID] FROM ( SELECT TOP [n] A.[ID], ROW_NUMBER() OVER(ORDER BY C ASC) AS RowNum FROM Table1 WHERE [filter] ) AS B 
            //     WHERE ((RowNum - 1) / [n]) = [p] ) AS C 
            // ON A.[ID] = C.[ID] ORDER BY C ASC
            StringBuilder sb = new StringBuilder();
            // The outer query and the inner numbering query both alias the main table as A, so the
            // same order text, such as A.Name ASC, is valid both in the ROW_NUMBER window and in
            // the final ORDER BY.
            sb.Append("SELECT " + select.Select + " ");
            sb.AppendFormat("FROM {0} AS A {1} ", _table, select.Join);
            sb.Append(" INNER JOIN (");
            sb.AppendFormat("SELECT [{0}] FROM (", key);
            // TOP keeps only rows up to the end of the requested page; for example, max 20 and
            // page 2 give TOP 60.
            sb.AppendFormat("SELECT TOP {0} ", max * (page + 1));
            sb.AppendFormat("A.[{0}], ROW_NUMBER() OVER( ORDER BY {1} ) AS RowNum ", key, order);
            // Resource joins and filters apply only in this numbering query; the outer query
            // carries only the caller's joins.
            sb.AppendFormat("FROM {0} AS A {1}", _table, _rf.Joins);

            string f = _rf.Filter;
            if (!string.IsNullOrEmpty(select.Filter))
                f = string.IsNullOrEmpty(f) ? select.Filter :
                    string.Format("{0} AND ({1})", f, select.Filter);
            if (!string.IsNullOrEmpty(f))
                sb.AppendFormat("WHERE {0} ", f);

            // Integer division maps each RowNum to its page: with max 20, RowNum 41 to 60 give (40
            // to 59) / 20 = 2, so page 2 keeps those 20 keys.
            sb.AppendFormat(") AS B WHERE ((RowNum - 1) / {0}) = {1}", max, page);
            // Joining back on the key fetches the full selected columns for just the keys of that
            // page.
            sb.AppendFormat(") AS C ON A.[{0}] = C.[{0}] ", key);

            // The final ORDER BY is needed because the join does not preserve the order of the
            // numbered keys.
            sb.AppendFormat("ORDER BY {0} ", order);

            _cmd.CommandText = sb.ToString();

            _cmd.Parameters.Clear();
            foreach (SqlParameter p in _rf.Params)
                _cmd.Parameters.Add(p);

            if (select.Parameters != null)
            {
                foreach (SqlParamValue pv in select.Parameters)
                    _scope.Database.AddParameter(_cmd, pv);
            }
        }

        /// <summary>
        /// Build a query to count the number of records in the table
        /// </summary>
        public void BuildCount(rrSelectQuery select)
        {
            _rf.ResetRelatedTo();

            // Counts rows of the main table that pass the resource and caller filters; the
            // caller's columns, joins and order play no part.
            StringBuilder sb = new StringBuilder("SELECT COUNT(*) ");
            sb.AppendFormat("FROM {0} AS A {1}", _table, _rf.Joins);

            string f = _rf.Filter;
            if (!string.IsNullOrEmpty(select.Filter))
                f = string.IsNullOrEmpty(f) ? select.Filter :
                    string.Format("{0} AND ({1})", f, select.Filter);
            if (!string.IsNullOrEmpty(f))
                sb.AppendFormat("WHERE {0} ", f);

            _cmd.CommandText = sb.ToString();

            _cmd.Parameters.Clear();
            foreach (SqlParameter p in _rf.Params)
                _cmd.Parameters.Add(p);

            if (select.Parameters != null)
            {
                foreach (SqlParamValue pv in select.Parameters)
                    _scope.Database.AddParameter(_cmd, pv);
            }
        }

        /// <summary>
        /// Count number of pages needed to display the records
        /// </summary>
        public int CountPages(rrSelectQuery select, int count)
        {
            int max = _q.MaxRecords;
            // No count query runs when paging is off or when count is below MaxRecords, and 0 is
            // returned; a count equal to MaxRecords does run it.
            if (!PagingEnabled || count < max)
                return 0;

            // BuildCount replaces the text and parameters in Command, so afterwards Command holds
            // the count query and the select must be built again before it is run.
            BuildCount(select);
            int result = Convert.ToInt32(_scope.ExecuteScalar(_cmd));

            // Rounds up: 101 rows with max 25 give 4 with remainder 1, so 5 pages; exactly 100
            // rows give 4.
            int pages = result / max;
            if ((result % max) != 0)
                pages += 1;
            return pages;
        }

        /// <summary>
        /// Builds a query to find the row position of the given code
        /// </summary>
        private void BuildPageIndex(rrSelectQuery select, string code, string field, bool desc)
        {
            _rf.ResetRelatedTo();

            // Query to find the page of given code by:
            // DECLARE @Page INT SELECT @Page = MAX(RowNum) FROM (
            //  SELECT ROW_NUMBER() OVER (ORDER BY A.USERNAME ASC) as RowNum, A.USERNAME from tbUser AS A 
            //  INNER JOIN vUserSelect AS B ON A.[ID] = B.[ID] WHERE (A.USERNAME >= @PG)) AS A 
            //  SELECT @Page (page = (RowNum - 1) / max, none before it: page 0)
            string c = desc ? field + " DESC" : field;
            // MAX(RowNum) is simply the number of rows that pass the WHERE, whatever the window
            // order, since ROW_NUMBER numbers them 1 to n.
            StringBuilder sb = new StringBuilder("DECLARE @Page Int ");
            // Descending counts the rows at or above code, code and its ties included. Ascending
            // counts the rows strictly before code and adds 1. Either way the result is code's
            // 1-based position; for example, values A, B, C, D and code C pass A and B, so @Page
            // is 3.
            if (desc)
                sb.Append("SELECT @Page = MAX(RowNum) ");
            else
                sb.Append("SELECT @Page = MAX(RowNum) + 1 ");
            sb.Append("FROM (");
            sb.AppendFormat("SELECT ROW_NUMBER() OVER ( ORDER BY A.{0} ) as RowNum ", c);
            sb.AppendFormat("FROM {0} AS A {1}", _table, _rf.Joins);
            // For descending, values D, C, B, A and code C pass D and C, so @Page is 2. When no
            // row passes, MAX is NULL, and NULL + 1 stays NULL.
            if (desc)
                sb.AppendFormat("WHERE (A.{0} >= {1}) ", field, "@PG");
            else
                sb.AppendFormat("WHERE (A.{0} < {1}) ", field, "@PG");
            if (!string.IsNullOrEmpty(_rf.Filter))
                sb.AppendFormat("AND {0} ", _rf.Filter);
            if (!string.IsNullOrEmpty(select.Filter))
                sb.AppendFormat("AND ({0}) ", select.Filter);
            // The batch ends by selecting @Page, so ExecuteScalar receives it as the first column
            // of the first row.
            sb.Append(") AS B SELECT @Page ");

            _cmd.CommandText = sb.ToString();

            _cmd.Parameters.Clear();
            // code is bound as @PG rather than formatted into the text.
            _cmd.Parameters.Add(new SqlParameter("@PG", code));
            foreach (SqlParameter p in _rf.Params)
                _cmd.Parameters.Add(p);

            if (select.Parameters != null)
            {
                foreach (SqlParamValue pv in select.Parameters)
                    _scope.Database.AddParameter(_cmd, pv);
            }
        }

        /// <summary>
        /// Find the page where a record exists 
        /// </summary>
        public int FindPage(rrSelectQuery select, string code)
        {
            // -1 marks any case where no page can be located: paging off, or an order that cannot
            // be reduced to a single column.
            if (!PagingEnabled)
                return -1;

            string field = null;
            bool desc = false;
            if (string.IsNullOrEmpty(select.Order))
            {
                // Without a caller order, only a SortOrder with exactly one column can be used; a
                // null or multi-column SortOrder gives -1.
                if (_q.SortOrder == null || _q.SortOrder.Length != 1) 
                    return -1;

                desc = _q.SortOrder[0].Descending;
                field = _q.SortOrder[0].Column;
            }
            else
            {
                // A caller order containing a comma names several columns and is refused;
                // otherwise a trailing DESC or ASC in any case is stripped, so Name desc gives
                // field Name with desc true.
                field = select.Order.Trim();
                if (field.Contains(","))
                {
                    return -1;
                }

                if (field.EndsWith("DESC", StringComparison.OrdinalIgnoreCase))
                {
                    desc = true;
                    field = field.Remove(field.Length - 4).Trim();
                }
                else if (field.EndsWith("ASC", StringComparison.OrdinalIgnoreCase))
                {
                    field = field.Remove(field.Length - 3).Trim();
                }
            }

            if (string.IsNullOrEmpty(field))
                return -1;

            // Running BuildPageIndex leaves the position query in Command.
            BuildPageIndex(select, code, field, desc);
            object val = _scope.ExecuteScalar(_cmd);
            // NULL comes back when no row passes the WHERE, for example ascending with nothing
            // before code, and is taken as page 0.
            if (Convert.IsDBNull(val))
                return 0;
            // Turns the 1-based position into a zero-based page: position 3 with MaxRecords 2
            // gives (3 - 1) / 2 = 1, and position 2 gives 0.
            return (Convert.ToInt32(val) - 1) / _q.MaxRecords;
        }

        /// <summary>
        /// Builds a paging command based on parameters supplied by user
        /// </summary>
        public bool BuildPaging(rrSelectQuery select, int ID, string param, out int pages, out int cpage)
        {
            // Both outputs default to 0 so that every return path leaves them set.
            pages = 0;
            cpage = 0;

            // A positive ID always means a single record and takes precedence over param; pages
            // and cpage stay 0.
            if (ID > 0)
            {
                BuildSingle(select, ID);
                return true;
            }

            if (!string.IsNullOrEmpty(param))
            {
                // FindPage returns -1 before it builds anything, so on false the command is left
                // as it was.
                cpage = FindPage(select, param);
                if (cpage < 0)
                    return false;
                pages = -1;
            }
            else
            {
                // Otherwise ID is zero or negative and encodes the page as its negation: ID -3
                // asks for page 3 and ID 0 for page 0; pages becomes 1 for page 0 and -1 for any
                // other page.
                cpage = -ID;
                pages = (cpage == 0) ? 1 : -1;
            }

            // Only the negative-ID path reaches this check with paging off, since FindPage already
            // returns -1 in that case; a page past 0 is then refused.
            if (cpage > 0 && !PagingEnabled)
                return false;

            // Page 0 uses BuildSelect, whose ROWCOUNT cap returns the first MaxRecords rows in
            // order, which is that page; later pages need the ROW_NUMBER window of BuildPage.
            if (cpage > 0)
            {
                BuildPage(select, cpage);
            }
            else
            {
                BuildSelect(select);
            }
            return true;
        }
    }
}
