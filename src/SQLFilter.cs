/*
 * Builds a SQL WHERE fragment for a query, together with its SqlParameter list and the JOIN text
 * it needs. The constructor runs ParseQuery, which ANDs the base filter, the system filters, the
 * user filters and the selection filter into one buffer, each wrapped in parentheses. ParseFilters
 * and ParseImageFilters share one counter for @fN parameter names. Joined-table columns are
 * written with "{n}" placeholders that AddRelation hands out. ProcessFilter must be called
 * afterwards to build JoinRelation and fill the placeholders into Filter; until then both
 * properties are null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

namespace MELDADEX.APP.DB
{
   
    /// <summary>
    /// SqlStament를 만들어줌
    /// </summary>
    internal class SQLFilter
    {
        /// <summary>
        /// Relations found while parsing, with no two sharing a Key; a relation's index here is the
        /// number in its "{n}" placeholder.
        /// </summary>
        private List<rrTableRelation> m_relations;
        private List<SqlParameter> m_params;
        /// <summary>
        /// Combined filter text that may still hold "{n}" placeholders; ProcessFilter reads it to
        /// produce m_filter.
        /// </summary>
        private StringBuilder m_filterBuffer;
        private string m_filter;
        private string m_joinRelation;

        private int m_paramsCount;

        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="query">쿼리</param>
        public SQLFilter(rrTableQuery query, bool IsViewPageType)
        {
            if (query == null) throw new ArgumentNullException("query");

            m_relations = new List<rrTableRelation>();
            m_params = new List<SqlParameter>();
            m_filterBuffer = new StringBuilder();

            m_filter = null;
            m_joinRelation = null;
            m_paramsCount = 0;

            // Parsing happens here, but Filter stays null until ProcessFilter runs.
            ParseQuery(query, IsViewPageType);
        }

        /// <summary>
        /// 전체 필터
        /// </summary>
        public string Filter
        {
            get { return m_filter; }
        }

        /// <summary>
        /// Join될 relation
        /// </summary>
        public string JoinRelation
        {
            get { return m_joinRelation; }
        }

        /// <summary>
        /// 파라미터 목록
        /// </summary>
        public IEnumerable<SqlParameter> Params
        {
            get { return m_params; }
        }

        private void ParseQuery(rrTableQuery query, bool IsViewPageType)
        {
            // Each present part is wrapped in parentheses. AND is written only when the buffer
            // already holds text, so the first part has no leading AND.
            if (String.IsNullOrEmpty(query.BaseFilter) == false)
            {
                if (m_filterBuffer.Length > 0) m_filterBuffer.Append(" AND ");
                m_filterBuffer.AppendFormat("({0})", query.BaseFilter);
            }

            if (query.SystFilters != null)
            {
                var filter = ParseFilters(query.SystFilters);

                if (String.IsNullOrEmpty(filter) == false)
                {
                    if (m_filterBuffer.Length > 0) m_filterBuffer.Append(" AND ");
                    m_filterBuffer.AppendFormat("({0})", filter);
                }
            }
            
            // User filters and the selection filter apply only when IsViewPageType is true; the
            // base and system filters always apply.
            if (query.UserFilters != null && IsViewPageType)
            {
                var filter = ParseFilters(query.UserFilters);

                if (String.IsNullOrEmpty(filter) == false)
                {
                    if (m_filterBuffer.Length > 0) m_filterBuffer.Append(" AND ");
                    m_filterBuffer.AppendFormat("({0})", filter);
                }
            }

            //OnlyImage 필터 적용
            if (query.SelectFilter != null && IsViewPageType)
            {
                var filter = ParseImageFilters(query.SelectFilter);

                if (String.IsNullOrEmpty(filter) == false)
                {
                    if (m_filterBuffer.Length > 0) m_filterBuffer.Append(" AND ");
                    m_filterBuffer.AppendFormat("({0})", filter);
                }
            }
        }

        /// <summary>
        /// Turns an array of conditions into one expression, adding a parameter to m_params for
        /// each value it writes. Relation columns are emitted as placeholders through AddRelation.
        /// </summary>
        private string ParseFilters(rrFilterConditionSql[] filters)
        {
            if (filters == null) return null;

            StringBuilder filterBuffer = new StringBuilder();
            rrFilterComparisionOperator oper;
            object val1, val2;
            string key, val;
            int closeBratsCount;
            foreach (rrFilterConditionSql condition in filters)
            {
                oper = condition.Operator;
                val1 = condition.Value;
                val2 = condition.Value2;
                closeBratsCount = condition.CloseBrackets;

                // Each condition's LogicalOr picks the connector to the previous condition.
                // Grouping comes only from the bracket counts.
                if (filterBuffer.Length > 0) filterBuffer.Append(condition.LogicalOr == true ? " OR " : " AND ");

                // The loop runs OpenBrackets + 1 times, so each condition gets one extra "(" that
                // is matched by the extra ")" of the loop at the end. With OpenBrackets 1 and
                // CloseBrackets 0, the output is "((cond)" and the second "(" stays open for a
                // later condition to close.
                int openBrats = 0;
                while (openBrats <= condition.OpenBrackets)
                {
                    filterBuffer.Append("(");
                    openBrats++;
                }

                if (String.IsNullOrEmpty(condition.Field))
                {
                    // A condition with no Field is accepted only as a table-existence test: Exists
                    // relation with the Equals operator. Value is converted to bool, and false
                    // gives NOT EXISTS. Any other field-less condition throws.
                    if (!String.IsNullOrEmpty(condition.Table) && condition.RelType == rrTableRelationType.Exists && oper == rrFilterComparisionOperator.Equals)
                    {
                        if (!Convert.ToBoolean(val1)) filterBuffer.Append("NOT ");
                        // Correlated subquery that matches the related table's TableKey against
                        // the ForeignKey column of the outer alias A. It is closed at the ")"
                        // below.
                        filterBuffer.AppendFormat("EXISTS (SELECT * FROM {0} WHERE [{1}] = A.[{2}]", SQLQuery.WrapTableName(condition.Table), EscapeIdentifier(condition.TableKey), EscapeIdentifier(condition.ForeignKey));
                        if (String.IsNullOrEmpty(condition.RelFilter) == false)
                        {
                            filterBuffer.AppendFormat(" AND {0}", condition.RelFilter);
                        }

                        filterBuffer.Append(")");
                    }

                    else throw new NotSupportedException("filter");
                    
                }
                else
                {
                    if (!String.IsNullOrEmpty(condition.Table))
                    {
                        if (condition.RelType == rrTableRelationType.Exists)
                        {
                            // Same subquery, but it is left open so that the comparison written
                            // next applies to Field inside the subquery. Raising closeBratsCount
                            // makes the closing loop add the ")" that ends it.
                            filterBuffer.AppendFormat("EXISTS (SELECT * FROM {0} WHERE [{1}] = A.[{2}]", SQLQuery.WrapTableName(condition.Table), EscapeIdentifier(condition.TableKey), EscapeIdentifier(condition.ForeignKey));

                            if (!String.IsNullOrEmpty(condition.RelFilter)) filterBuffer.AppendFormat(" AND {0}", condition.RelFilter);

                            filterBuffer.AppendFormat(" AND [{0}] ", EscapeIdentifier(condition.Field));
                            closeBratsCount++;
                        }
                        else
                        {
                            // Other relation types become joins. The returned "{n}" placeholder
                            // stands in for the table name until ProcessFilter substitutes it.
                            key = this.AddRelation(new rrTableRelation(condition.Table, condition.TableKey, condition.ForeignKey, condition.RelType, condition.RelFilter));
                            filterBuffer.AppendFormat("{0}.[{1}] ", key, EscapeIdentifier(condition.Field));
                        }
                        
                    }
                    else if (Regex.IsMatch(condition.Field, @"^\s*\[\s*\w*\s*\].\[?\w*\]?\s*$"))
                    {
                        filterBuffer.AppendFormat(" {0} ", condition.Field);
                    }
                    else
                    {
                        // A plain Field is taken as a column of the main alias A, with "]"
                        // escaped.
                        filterBuffer.AppendFormat("A.[{0}] ", EscapeIdentifier(condition.Field));
                    }
                    
                    // The first switch writes the comparison keyword. LogicalNot is honoured only
                    // for StartsWith, Between and Blank.
                    switch (oper)
                    {
                        case rrFilterComparisionOperator.Equals:
                            filterBuffer.Append("= ");
                            break;
                        case rrFilterComparisionOperator.NotEquals:
                            filterBuffer.Append("<> ");
                            break;
                        case rrFilterComparisionOperator.LessThan:
                            filterBuffer.Append("< ");
                            break;
                        case rrFilterComparisionOperator.LessThanOrEqualTo:
                            filterBuffer.Append("<= ");
                            break;
                        case rrFilterComparisionOperator.GreaterThan:
                            filterBuffer.Append("> ");
                            break;
                        case rrFilterComparisionOperator.GreaterThanOrEqualTo:
                            filterBuffer.Append(">= ");
                            break;
                        case rrFilterComparisionOperator.StartsWith:
                            if (condition.LogicalNot)
                                filterBuffer.Append("NOT LIKE ");
                            else
                                filterBuffer.Append("LIKE ");
                            break;
                        case rrFilterComparisionOperator.Between:
                            if (condition.LogicalNot)
                                filterBuffer.Append("NOT BETWEEN ");
                            else
                                filterBuffer.Append("BETWEEN ");
                            break;
                        case rrFilterComparisionOperator.Blank:
                            if (condition.LogicalNot)     filterBuffer.Append("IS NOT NULL");
                            else                          filterBuffer.Append("IS NULL");
                            break;

                        default:
                            break;
                    }
                    
                    // The second switch writes the value placeholders: none for Blank, two for
                    // Between, and one for every other operator.
                    switch (oper)
                    {
                        case rrFilterComparisionOperator.StartsWith:
                            val = Convert.ToString(val1);
                            // A value that does not already end with "%" is wrapped on both sides,
                            // so "abc" becomes "%abc%", a contains match. "abc%" is kept as is and
                            // gives a prefix match.
                            if (!val.EndsWith("%"))
                            {
                                val = "%" + val + "%";
                            }
                            
                            // For example, with the counter at 2 this produces @f3.
                            key = string.Format("@f{0}", ++m_paramsCount);
                            filterBuffer.Append(key);
                            m_params.Add(new SqlParameter(key, val));
                            break;
                        case rrFilterComparisionOperator.Between:
                            // Between takes two consecutive names, for example "BETWEEN @f4 AND
                            // @f5". A null bound is sent as DBNull.Value.
                            key = string.Format("@f{0}", ++m_paramsCount);
                            filterBuffer.Append(key);
                            m_params.Add(new SqlParameter(key, val1 != null ? val1 : DBNull.Value));
                            filterBuffer.Append(" AND ");
                            key = string.Format("@f{0}", ++m_paramsCount);
                            filterBuffer.Append(key);
                            m_params.Add(new SqlParameter(key, val2 != null ? val2 : DBNull.Value));
                            break;
                        case rrFilterComparisionOperator.Blank:
                            break;
                        default:
                            key = string.Format("@f{0}", ++m_paramsCount);
                            filterBuffer.Append(key);
                            // A null value becomes DBNull.Value, so the parameter is always given
                            // a value.
                            m_params.Add(new SqlParameter(key, val1 != null ? val1 : DBNull.Value));
                            break;

                    }
                }

                // Runs closeBratsCount + 1 times. This closes the extra "(" opened above, the
                // requested CloseBrackets, and any Exists subquery left open.
                for (int i = 0; i <= closeBratsCount; i++) filterBuffer.Append(")");
            }

            return filterBuffer.ToString();
        }

        /// <summary>
        /// Builds a single selection condition on a column of A or of a joined table. It produces
        /// an IN list of parameters, or IS NULL / IS NOT NULL when Values is null.
        /// </summary>
        private string ParseImageFilters(rrFilterSelectionsSql filters)
        {
            if (filters == null) return null;

            StringBuilder filterBuffer = new StringBuilder();

            string key;

            if (!String.IsNullOrEmpty(filters.Table))
            {
                key = this.AddRelation(new rrTableRelation(filters.Table, filters.TableKey, filters.ForeignKey, filters.RelType, filters.RelFilter));
                filterBuffer.AppendFormat("{0}.[{1}] ", key, EscapeIdentifier(filters.Field));
            }
            else
            {
                filterBuffer.AppendFormat("A.[{0}] ", EscapeIdentifier(filters.Field));
            }

            if (filters.Values == null)
            {
                if (filters.LogicalNot) filterBuffer.Append("IS NOT NULL");
                else filterBuffer.Append("IS NULL");
            }
            else
            {
                if (filters.LogicalNot) filterBuffer.Append("NOT ");
                filterBuffer.Append("IN (");

                for (int i = 0; i < filters.Values.Length; i++)
                {
                    if (i > 0) filterBuffer.Append(",");
                    // Each value gets its own parameter from the shared counter. Three values with
                    // the counter at 5 give "IN (@f6,@f7,@f8)".
                    key = string.Format("@f{0}", ++m_paramsCount);
                    filterBuffer.Append(key);
                    m_params.Add(new SqlParameter(key, filters.Values[i]));
                }
                filterBuffer.Append(")");
            }
           
            return filterBuffer.ToString();
        }

        /// <summary>
        /// Doubles "]" so the name can sit inside [ ] delimiters; null is passed through unchanged.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Registers a relation once per Key and returns its index as a "{n}" placeholder, later
        /// used by string.Format in ProcessFilter. The first relation gives "{0}", a later one with
        /// the same Key gives "{0}" again, and a new Key gives "{1}".
        /// </summary>
        private string AddRelation(rrTableRelation relation)
        {
            if(relation == null) throw new ArgumentNullException("relation");

            string key = relation.Key;
            int idx = -1;

            for (int i = 0; i < m_relations.Count && idx < 0; i++)
            {
                if (key.Equals(m_relations[i].Key))
                {
                    idx = i;
                }
            }

            if (idx < 0)
            {
                idx = m_relations.Count;
                m_relations.Add(relation);
            }

            return "{" + idx.ToString() + "}";
        }

        /// <summary>
        /// 조인 처리
        /// </summary>
        public void ProcessFilter()
        {
            // Same as ProcessFilter(string) with no relation settings, so every relation produces
            // a JOIN.
            this.ProcessFilter(null);
        }

        /// <summary>
        /// 조인 처리
        /// </summary>
        /// <param name="relations">table 키(FID, NodeID..) + '$' + 마스터 테이블명, ';'로 구분</param>
        public void ProcessFilter(string relations)
        {
            // With no relations the buffer is copied unchanged, without string.Format, and
            // JoinRelation is set to null.
            if (m_relations.Count <= 0)
            {
                m_joinRelation = null;
                m_filter = m_filterBuffer.ToString();
                return;
            }
            var joinBuff = new StringBuilder();
            var joinTableDic = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(relations))
            {
                // Each ';' item is "KEY$Master", split at the first '$'; an item without '$' maps
                // to a null master. Keys are upper-cased, and later duplicates overwrite earlier
                // ones. "FID$M1;NodeID" gives FID to M1 and NODEID to null.
                string[] relationArray = relations.Split(';');
                if (relationArray != null)
                {
                    foreach (string joinSetting in relationArray)
                    {
                        int splitpos;
                        string relationKey, relationMaster = null;

                        splitpos = joinSetting.IndexOf('$');
                        if (splitpos < 0)
                        {
                            relationKey = joinSetting;
                        }
                        else
                        {
                            relationKey = joinSetting.Substring(0, splitpos);
                            relationMaster = joinSetting.Substring(splitpos + 1);
                        }

                        joinTableDic[relationKey.ToUpper()] = relationMaster;
                    }
                }
            }


            //조인 테이블 이름을 저장할 목록
            var joinTables = new List<string>();

            foreach (rrTableRelation relation in m_relations)
            {
                string joinMasterTable = null;
                // The dictionary is keyed by upper-cased text but searched with relation.Key
                // unchanged. A relation found here gets no JOIN; its placeholder takes the given
                // master name instead.
                if (!joinTableDic.ContainsKey(relation.Key))
                {
                    switch (relation.Type)
                    {
                        case rrTableRelationType.Outer:
                            joinBuff.Append("LEFT OUTER JOIN ");
                            break;
                        case rrTableRelationType.Exists:
                            // Exists relations are written as subqueries in ParseFilters and are
                            // never joined. One that reaches this list, for example through the
                            // selection filter's RelType, throws.
                            throw new NotImplementedException("relation");
                        case rrTableRelationType.Inner:
                            joinBuff.Append("INNER JOIN ");
                            break;
                        default:
                            break;
                    }

                    // Produces "Table ON A.[ForeignKey] = Table.[PrimaryKey]". A relation type
                    // with no case above gets no join keyword.
                    joinBuff.AppendFormat("{0} ON A.[{2}] = {0}.[{1}] ", SQLQuery.WrapTableName(relation.Table), EscapeIdentifier(relation.PrimaryKey), EscapeIdentifier(relation.ForeignKey));

                    // The relation filter is prefixed with "A.", so it must begin with a column
                    // name of the main table.
                    if (!String.IsNullOrEmpty(relation.Filter)) joinBuff.AppendFormat("AND A.{0} ", relation.Filter);
                }
                else
                {
                    joinTableDic.TryGetValue(relation.Key, out joinMasterTable);
                }

                // The listed master name is used when present; otherwise the wrapped table name is
                // used.
                if (string.IsNullOrEmpty(joinMasterTable)) joinMasterTable = SQLQuery.WrapTableName(relation.Table);

                // joinTables stays index-aligned with m_relations, so placeholder {n} resolves to
                // the n-th relation's name.
                joinTables.Add(joinMasterTable);
            }

            m_joinRelation = joinBuff.ToString();
            // Replaces every "{n}" in the buffer with joinTables[n] to give the final filter text.
            m_filter = string.Format(m_filterBuffer.ToString(), joinTables.ToArray());
        }
    }
}
