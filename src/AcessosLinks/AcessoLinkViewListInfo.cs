/*
 * Read-only, optionally paged list of AcessoLink objects loaded from dbo.Acessos_Links_View with
 * SQL built at run time. The Get overloads put a raw WHERE fragment and a sort order parsed by
 * FilterParser into a FilterCriteria, which the DataPortal hands to DataPortal_Fetch. Each row
 * becomes an AcessoLink through its internal reader factory, tagged with this connection's string.
 * TotalRowCount reports the full number of matches for paging, queried through GetCountCommand
 * when a page comes back full. The Try* methods wrap these calls and return a Mensagem instead of
 * throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using OtimizaCsla;

namespace Acesso.Library.AcessosLinks
{
    [Serializable()]
    public class AcessoLinkViewListInfo : Csla.ReadOnlyListBase<AcessoLinkViewListInfo, AcessoLink>, Csla.Core.IReportTotalRowCount
    {
        /// <summary>
        /// Set in ExecuteFetch; for paged loads it can be the count of all matching rows rather
        /// than of the rows loaded.
        /// </summary>
        private int _totalRowCount;

        private AcessoLinkViewListInfo()
        { /* require use of factory methods */ }

        public static AcessoLinkViewListInfo Get(string filter)
        {
            // An empty sort and a 0,0 row range load every matching row in no defined order.
            return Get(filter, string.Empty);
        }

        public static AcessoLinkViewListInfo Get(string filter, string sortOrder)
        {
            return Get(filter, sortOrder, 0, 0);
        }

        /// <summary>
        /// The filter is placed as a raw WHERE clause, so it must be valid SQL over the view's
        /// columns. Row numbers are 1-based and inclusive; rowEnd 0 turns paging off. The total row
        /// count is always requested.
        /// </summary>
        public static AcessoLinkViewListInfo Get(string filter, string sortOrder, int rowStart, int rowEnd)
        {
            return Csla.DataPortal.Fetch<AcessoLinkViewListInfo>(new FilterCriteria(filter, FilterParser.Parse(sortOrder), rowStart, rowEnd, true));
        }

        public static AcessoLinkViewListInfo GetById(Guid id)
        {
            // Returns a list, not a single object; read the item with FindBy or an index.
            string filter = FilterParser.Format("Id = '{0}'", id.ToString());
            return AcessoLinkViewListInfo.Get(filter);
        }

        /// <summary>
        /// Returns Guid.Empty when no row matches; with several matches, whichever row SQL Server
        /// returns first is used, since the query has no ORDER BY.
        /// </summary>
        public static Guid GetId(string filter)
        {
            GetIdCommand cmd = Csla.DataPortal.Execute<GetIdCommand>(new GetIdCommand(filter));
            return cmd.Id;
        }

        public static int GetCount(string filter)
        {
            GetCountCommand cmd = Csla.DataPortal.Execute<GetCountCommand>(new GetCountCommand(filter));
            return cmd.Count;
        }

        public int TotalRowCount
        {
            get { return _totalRowCount; }
        }

        [Serializable()]
        private class FilterCriteria
        {
            public string Filter = string.Empty;
            public string SortOrder = string.Empty;
            public int RowStart;
            public int RowEnd;
            public bool RetrieveTotalRowCount;

            public FilterCriteria(string filter, string sortOrder, int rowStart, int rowEnd, bool retrieveTotalRowCount)
            {
                this.Filter = filter;
                this.SortOrder = sortOrder;
                this.RowStart = rowStart;
                this.RowEnd = rowEnd;
                this.RetrieveTotalRowCount = retrieveTotalRowCount;
            }
        }

        /// <summary>
        /// A sorted view over this list; sorting it leaves the list's own order unchanged.
        /// </summary>
        public Csla.SortedBindingList<AcessoLink> GetSortedList()
        {
            return new Csla.SortedBindingList<AcessoLink>(this);
        }

        private void DataPortal_Fetch(FilterCriteria criteria)
        {
            // The list is unlocked and change events silenced while rows are added, then locked
            // and re-enabled.
            this.RaiseListChangedEvents = false;
            this.IsReadOnly = false;
            using (SqlConnection cn = new SqlConnection(Database.AcessoConnection))
            {
                try
                {
                    cn.Open();
                }
                catch (Exception ex)
                {
                    throw new Csla.DatabaseConnectionException(cn, ex);
                }

                ExecuteFetch(cn, criteria);
            }
            this.IsReadOnly = true;
            this.RaiseListChangedEvents = true;
        }

        /// <summary>
        /// Three query shapes: RowEnd 0 loads everything; RowStart 1 uses TOP RowEnd with the plain
        /// filter and order; otherwise ROW_NUMBER over the sort order numbers the filtered rows and
        /// keeps RowStart through RowEnd. RowStart 0 with RowEnd 10 takes the last branch and
        /// returns rows 1 to 10.
        /// </summary>
        private void ExecuteFetch(SqlConnection cn, FilterCriteria criteria)
        {
            string filter = string.Empty;
            if (criteria.Filter != string.Empty)
            {
                filter = " WHERE " + criteria.Filter;
            }

            string sortOrder = string.Empty;
            if (criteria.SortOrder != string.Empty)
            {
                sortOrder = " ORDER BY " + criteria.SortOrder;
            }

            string commandText = string.Empty;

            if (criteria.RowEnd > 0)
            {
                if (criteria.RowStart == 1)
                {
                    commandText = string.Format("SELECT TOP {0} * FROM dbo.Acessos_Links_View WITH (NOLOCK) {1}{2}", criteria.RowEnd, filter, sortOrder);
                }
                else
                {
                    // ROW_NUMBER needs an ORDER BY, hence the fallback to Id; TOP uses RowEnd,
                    // which is never below the window size, so it never trims a page.
                    commandText = string.Format("SELECT TOP {3} * FROM (SELECT ROW_NUMBER() OVER ({0}) AS Row, * FROM dbo.Acessos_Links_View WITH (NOLOCK) {1}) as Result WHERE Row >= {2} AND Row <= {3} ORDER BY Row", sortOrder != string.Empty ? sortOrder : " ORDER BY Id", filter, criteria.RowStart, criteria.RowEnd);
                }

            }
            else
            {
                commandText = string.Format("SELECT * FROM dbo.Acessos_Links_View WITH (NOLOCK) {0}{1}", filter, sortOrder);
            }

            using (SqlCommand cm = cn.CreateCommand())
            {
                cm.CommandType = CommandType.Text;
                cm.CommandText = commandText;
                using (Csla.Data.SafeDataReader dr = new Csla.Data.SafeDataReader(cm.ExecuteReader()))
                    while (dr.Read())
                    {
                        // Each item keeps this connection's string, so a later save of it updates
                        // the same database.
                        this.Add(AcessoLink.Get(cn.ConnectionString, dr));
                    }
            }

            // Start from the rows loaded. For a range with distinct ends, a full page (RowEnd -
            // RowStart + 1 rows) means more may exist, so the real count is queried; a short page
            // means the end was reached. Rows 21 to 30 returning 4 gives 4 + 21 - 1 = 24.
            _totalRowCount = this.Count;
            if (criteria.RowStart > 0 && criteria.RowEnd > 0 && criteria.RowStart != criteria.RowEnd)
            {
                if (((criteria.RowEnd - criteria.RowStart) + 1) == this.Count)
                {
                    if (criteria.RetrieveTotalRowCount)
                        _totalRowCount = GetCount(criteria.Filter);
                }
                else
                    _totalRowCount = this.Count + criteria.RowStart - 1;
            }

        }

        /// <summary>
        /// Linear scan; throws ArgumentException rather than returning null when the Id is absent.
        /// </summary>
        public AcessoLink FindBy(Guid id)
        {
            foreach (AcessoLink obj in this)
            {
                if (obj.Id.Equals(id))
                {
                    return obj;
                }
            }
            throw new ArgumentException("Elemento não encontrado na lista");
        }

        [Serializable()]
        private class GetIdCommand : Csla.CommandBase
        {
            public Guid Id
            {
                get { return _id; }
            }
            private Guid _id = Guid.Empty;
            private string _filter;
            public GetIdCommand(string filter)
            {
                _filter = filter;
            }

            protected override void DataPortal_Execute()
            {
                using (SqlConnection cn = new SqlConnection(Database.AcessoConnection))
                {
                    try
                    {
                        cn.Open();
                    }
                    catch (Exception ex)
                    {
                        throw new Csla.DatabaseConnectionException(cn, ex);
                    }

                    using (SqlCommand cm = cn.CreateCommand())
                    {
                        string commandText = "SELECT Id FROM dbo.Acessos_Links_View WITH (NOLOCK)";
                        if (_filter != string.Empty)
                        {
                            commandText += " WHERE " + _filter;
                        }

                        cm.CommandType = CommandType.Text;
                        cm.CommandText = commandText;
                        object id = cm.ExecuteScalar();

                        // ExecuteScalar gives null when no row matches, leaving Guid.Empty.
                        if (id != null)
                        {
                            _id = (Guid)id;
                        }
                    }
                }
            }
        }

        [Serializable()]
        private class GetCountCommand : Csla.CommandBase
        {
            public int Count
            {
                get { return _count; }
            }
            private int _count;
            private string _filter = string.Empty;

            public GetCountCommand(string filter)
            {
                _filter = filter;
            }

            protected override void DataPortal_Execute()
            {
                using (SqlConnection cn = new SqlConnection(Database.AcessoConnection))
                {
                    try
                    {
                        cn.Open();
                    }
                    catch (Exception ex)
                    {
                        throw new Csla.DatabaseConnectionException(cn, ex);
                    }

                    using (SqlCommand cm = cn.CreateCommand())
                    {
                        string commandText = "SELECT count(*) FROM dbo.Acessos_Links_View WITH (NOLOCK)";
                        if (_filter != string.Empty)
                        {
                            commandText += " WHERE " + _filter;
                        }

                        cm.CommandType = CommandType.Text;
                        cm.CommandText = commandText;
                        object count = cm.ExecuteScalar();

                        if (count != null)
                        {
                            // SQL Server returns count(*) as int, so the direct cast matches.
                            _count = (int)count;
                        }
                    }
                }
            }
        }

        #region TryMethods

        /// <summary>
        /// Exceptions are turned into a message by CatchGetBlock, and businessObject stays null on
        /// failure; the other TryGet overloads follow the same pattern.
        /// </summary>
        public static OtimizaCoreSF.Mensagem TryGet(string filter, out AcessoLinkViewListInfo businessObject)
        {
            OtimizaCoreSF.Mensagem mensagem = new OtimizaCoreSF.Mensagem();
            businessObject = null;

            try
            {
                businessObject = Get(filter);
            }
            catch (Exception ex)
            {
                OtimizaCoreSF.ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        public static OtimizaCoreSF.Mensagem TryGet(string filter, string sortOrder, out AcessoLinkViewListInfo businessObject)
        {
            OtimizaCoreSF.Mensagem mensagem = new OtimizaCoreSF.Mensagem();
            businessObject = null;

            try
            {
                businessObject = Get(filter, sortOrder);
            }
            catch (Exception ex)
            {
                OtimizaCoreSF.ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        public static OtimizaCoreSF.Mensagem TryGet(string filter, string sortOrder, int rowStart, int rowEnd, out AcessoLinkViewListInfo businessObject)
        {
            OtimizaCoreSF.Mensagem mensagem = new OtimizaCoreSF.Mensagem();
            businessObject = null;

            try
            {
                businessObject = Get(filter, sortOrder, rowStart, rowEnd);
            }
            catch (Exception ex)
            {
                OtimizaCoreSF.ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        public static OtimizaCoreSF.Mensagem TryGetById(Guid id, out AcessoLinkViewListInfo businessObject)
        {
            OtimizaCoreSF.Mensagem mensagem = new OtimizaCoreSF.Mensagem();
            businessObject = null;

            try
            {
                businessObject = GetById(id);
            }
            catch (Exception ex)
            {
                OtimizaCoreSF.ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        public static OtimizaCoreSF.Mensagem TryGetCount(string filter, out int count)
        {
            OtimizaCoreSF.Mensagem mensagem = new OtimizaCoreSF.Mensagem();
            // count is set to 0 first so it is defined even when GetCount throws.
            count = 0;

            try
            {
                count = GetCount(filter);
            }
            catch (Exception ex)
            {
                OtimizaCoreSF.ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        public static OtimizaCoreSF.Mensagem TryGetAtivo(out AcessoLinkViewListInfo businessObject)
        {
            OtimizaCoreSF.Mensagem mensagem = new OtimizaCoreSF.Mensagem();
            businessObject = null;

            try
            {
                // Passes a literal filter and sort, loading only active links ordered by name.
                businessObject = Get(" Ativo = 1 ", "Nome ASC");
            }
            catch (Exception ex)
            {
                OtimizaCoreSF.ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        #endregion
    }
}
