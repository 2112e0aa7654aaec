using System.Collections.Generic;
using System.Data.SqlClient;

namespace MELDADEX.APP.DB
{
    /// <summary>
    /// Filter, joins and parameters of a table query, built by SQLFilter.
    /// </summary>
    internal class ResourceFilter
    {
        private SQLFilter m_filter;

        public ResourceFilter(rrTableQuery query, bool userfilt)
        {
            m_filter = new SQLFilter(query, userfilt);
        }

        /// <summary>
        /// Builds the joins, naming related tables as in SQLFilter.ProcessFilter.
        /// </summary>
        public void AddRelatedTo(string related)
        {
            m_filter.ProcessFilter(related);
        }

        public void ResetRelatedTo()
        {
            m_filter.ProcessFilter();
        }

        public string Filter
        {
            get { return m_filter.Filter; }
        }

        public string Joins
        {
            get { return m_filter.JoinRelation; }
        }

        public IEnumerable<SqlParameter> Params
        {
            get { return m_filter.Params; }
        }
    }
}
