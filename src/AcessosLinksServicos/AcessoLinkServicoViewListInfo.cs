/*
 * Loads a read-only list of AcessoLinkServico items from the dbo.Acessos_LinksServicos_View view,
 * using an optional SQL WHERE fragment, an optional ORDER BY fragment and an optional row window.
 * Every Get overload funnels into one DataPortal.Fetch call that carries a FilterCriteria.
 * DataPortal_Fetch opens the connection, and ExecuteFetch builds and runs the query, adds one item
 * per row and then sets TotalRowCount. When a full page comes back, ExecuteFetch calls GetCount to
 * run a second query. GetId and GetCount run scalar queries through nested command objects. The
 * TryGet methods wrap these calls and catch any exception into a returned Mensagem instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using OtimizaCsla;
using Csla.Core;
using System.Data.SqlClient;
using Csla;
using Csla.Data;
using OtimizaCoreSF;

namespace Acesso.Library.AcessosLinksServicos
{
    /// <summary>
    /// Informações simples do AcessoLinkServicoViewListInfo (somente leitura).<br />
    /// </summary>
    [Serializable()]
    public class AcessoLinkServicoViewListInfo : ReadOnlyListBase<AcessoLinkServicoViewListInfo, AcessoLinkServico>, IReportTotalRowCount
    {
        #region Business Methods

        #region Criteria

        /// <summary>
        /// Carries the fetch parameters through DataPortal.Fetch, so it must stay serializable.
        /// Filter and SortOrder are SQL text spliced directly into the query. RowStart and RowEnd
        /// are 1-based, inclusive row numbers, and a RowEnd of zero or less means no paging.
        /// </summary>
        [Serializable()]
        private class FilterCriteria
        {
            public string Filter = string.Empty;
            public string SortOrder = string.Empty;
            public int RowStart;
            public int RowEnd;
            /// <summary>
            /// When true and a paged fetch returns a full page, ExecuteFetch runs a separate count
            /// query to fill TotalRowCount. The public Get overload always passes true.
            /// </summary>
            public bool RetrieveTotalRowCount;

            public FilterCriteria(string filter, string sortOrder, int rowStart, int rowEnd, bool retrieveTotalRowCount)
            {
                Filter = filter;
                SortOrder = sortOrder;
                RowStart = rowStart;
                RowEnd = rowEnd;
                RetrieveTotalRowCount = retrieveTotalRowCount;
            }
        }
        #endregion

        #region TotalRowCount

        /// <summary>
        /// Implementa o IReportTotalRowCount
        /// </summary>
        public int TotalRowCount
        {
            get { return _totalRowCount; }
        }

        /// <summary>
        /// Written only by ExecuteFetch, so it stays 0 until a fetch completes.
        /// </summary>
        private int _totalRowCount = 0;

        #endregion


        #region Factory Methods

        private AcessoLinkServicoViewListInfo()
        {
        }

        /// <summary>
        /// Obtém a lista a partir da chave (somente leitura).
        /// </summary>
        /// <returns>Uma cópia somente leitura do objeto.</returns>
        public static AcessoLinkServicoViewListInfo Get(string filter)
        {
            // Passes an empty sort order, which then goes through FilterParser.Parse like any
            // other sort order.
            return Get(filter, string.Empty);
        }

        /// <summary>
        /// Obtém a lista a partir da chave (somente leitura).
        /// </summary>
        /// <returns>Uma cópia somente leitura do objeto.</returns>
        public static AcessoLinkServicoViewListInfo Get(string filter, string sortOrder)
        {
            // A window of 0,0 leaves RowEnd not positive, so ExecuteFetch selects every matching
            // row without TOP or ROW_NUMBER.
            return Get(filter, sortOrder, 0, 0);
        }

        /// <summary>
        /// Gets a read only instance of the object.
        /// </summary>
        public static AcessoLinkServicoViewListInfo Get(string filter, string sortOrder, int rowStart, int rowEnd)
        {
            // Only the sort order goes through FilterParser.Parse; the filter is stored exactly as
            // given.
            return DataPortal.Fetch<AcessoLinkServicoViewListInfo>(new FilterCriteria(filter, FilterParser.Parse(sortOrder), rowStart, rowEnd, true));
        }

        public static AcessoLinkServicoViewListInfo GetById(Guid id)
        {
            // Builds an equality filter on the Id column with the GUID text in quotes. The result
            // is still a list, which is empty when no row matches.
            string filter = FilterParser.Format("Id = '{0}'", id.ToString());
            return AcessoLinkServicoViewListInfo.Get(filter);
        }

        public static Guid GetId(string filter)
        {
            // Returns Guid.Empty when no row matches. With several matches, ExecuteScalar takes
            // the first column of the first row, and without an ORDER BY that row is not fixed.
            var command = DataPortal.Execute<GetIdCommand>(new GetIdCommand(filter));

            return command.Id;
        }

        [Serializable()]
        private class GetIdCommand : CommandBase
        {
            private string _filter;
            private Guid _id = Guid.Empty;

            public Guid Id
            {
                get { return _id; }
            }

            public GetIdCommand(string filter)
            {
                this._filter = filter;
            }

            protected override void DataPortal_Execute()
            {
                #region [DataAccess - COMMON]
                using (SqlConnection cn = new SqlConnection(Database.AcessoConnection))
                {
                    try { cn.Open(); }
                    catch (Exception ex) { throw new Csla.DatabaseConnectionException(cn, ex); }

                    using (var command = cn.CreateCommand())
                    {
                        #region Query
                        string queryString = "SELECT Id FROM dbo.Acessos_LinksServicos_View WITH (NOLOCK)";

                        // An empty filter leaves the query unrestricted, so it reads the Id of
                        // whichever row the server returns first.
                        if (_filter != string.Empty)
                            queryString += " WHERE " + _filter;
                        #endregion

                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = queryString;

                        object id = command.ExecuteScalar();

                        // ExecuteScalar returns null for an empty result, which leaves _id at
                        // Guid.Empty.
                        if (id != null) _id = (Guid)id;
                    }
                }
                #endregion
            }
        }

        public static int GetCount(string filter)
        {
            // ExecuteFetch also calls this for a full page, so a paged fetch can open a second
            // connection and run a second query.
            var command = DataPortal.Execute<GetCountCommand>(new GetCountCommand(filter));

            return command.Count;
        }

        [Serializable()]
        private class GetCountCommand : CommandBase
        {
            private int _count = 0;

            public int Count
            {
                get { return _count; }
            }

            private string _filter = string.Empty;

            public GetCountCommand(string filter)
            {
                this._filter = filter;
            }

            protected override void DataPortal_Execute()
            {
                #region [DataAccess - COMMON]
                using (SqlConnection cn = new SqlConnection(Database.AcessoConnection))
                {
                    try { cn.Open(); }
                    catch (Exception ex) { throw new Csla.DatabaseConnectionException(cn, ex); }

                    using (var command = cn.CreateCommand())
                    {
                        #region Query
                        string queryString = "SELECT count(*) FROM dbo.Acessos_LinksServicos_View WITH (NOLOCK)";

                        if (_filter != string.Empty)
                            queryString += " WHERE " + _filter;
                        #endregion

                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = queryString;

                        object count = command.ExecuteScalar();

                        // count(*) without GROUP BY always yields exactly one int row, so the cast
                        // holds for any filter.
                        if (count != null) _count = (int)count;
                    }
                }
                #endregion
            }
        }

        #endregion

        /// <summary>
        /// Wraps this list in a SortedBindingList, which can be sorted without reordering the
        /// read-only list itself.
        /// </summary>
        public SortedBindingList<AcessoLinkServico> GetSortedList()
        {
            return new SortedBindingList<AcessoLinkServico>(this);
        }

        #region Data Access

        /// <summary>
        /// Loads a Acessos_LinksServicos_View collection object from the database.
        /// </summary>
        private void DataPortal_Fetch(FilterCriteria criteria)
        {
            // Change notifications are switched off and the read-only lock is lifted so that
            // ExecuteFetch can call Add. Both are restored only after a successful load. If
            // loading throws, the exception leaves DataPortal.Fetch and this instance is not
            // returned.
            this.RaiseListChangedEvents = false;
            IsReadOnly = false;

            #region [DataAccess - COMMON]
            using (SqlConnection cn = new SqlConnection(Database.AcessoConnection))
            {
                try
                {
                    cn.Open();
                }
                catch (Exception ex)
                {
                    // Open failures surface as DatabaseConnectionException, as they do in the two
                    // command classes.
                    throw new DatabaseConnectionException(cn, ex);
                }
                // Passes the already open connection so the query runs on it; the connection
                // string also goes to each item.
                ExecuteFetch(cn, criteria);
            }
            #endregion

            IsReadOnly = true;
            this.RaiseListChangedEvents = true;
        }

        /// <summary>
        /// Loads a Acessos_LinksServicos_View collection object from the database, based on given SQL.
        /// </summary>
        /// <param name="cn">The open database connection.</param>
        /// <param name="criteria">The criteria object describing the business object.</param>
        private void ExecuteFetch(SqlConnection cn, FilterCriteria criteria)
        {
            #region Query
            string filter = string.Empty;
            // An empty filter means no WHERE clause, and an empty sort order means no ORDER BY.
            if (criteria.Filter != string.Empty)
                filter = " WHERE " + criteria.Filter;

            string sortOrder = string.Empty;
            if (criteria.SortOrder != string.Empty)
                sortOrder = " ORDER BY " + criteria.SortOrder;

            string queryString = string.Empty;
            // There are three query shapes. A RowEnd of zero or less fetches every row. A RowStart
            // of 1 takes TOP RowEnd rows. Any other start numbers the rows with ROW_NUMBER in sort
            // order, or by Id when no sort is given, and keeps rows RowStart through RowEnd. For
            // example, RowStart 11 and RowEnd 20 with sort "Servico ASC" returns rows numbered 11
            // to 20.
            if (criteria.RowEnd > 0)
            {
                // A RowStart of 0 with a positive RowEnd takes the ROW_NUMBER branch, where Row >=
                // 0 keeps rows 1 through RowEnd.
                if (criteria.RowStart == 1)
                    queryString = string.Format("SELECT TOP {0} * FROM dbo.Acessos_LinksServicos_View WITH (NOLOCK) {1}{2}",
                        criteria.RowEnd, filter, sortOrder);
                else
                    queryString = string.Format("SELECT TOP {3} * FROM (SELECT ROW_NUMBER() OVER ({0}) AS Row, * FROM dbo.Acessos_LinksServicos_View WITH (NOLOCK) {1}) as Result WHERE Row >= {2} AND Row <= {3} ORDER BY Row",
                        sortOrder != string.Empty ? sortOrder : " ORDER BY Id", filter, criteria.RowStart, criteria.RowEnd);
            }
            else
                queryString = string.Format("SELECT * FROM dbo.Acessos_LinksServicos_View WITH (NOLOCK) {0}{1}",
                    filter, sortOrder);

            #endregion

            using (var command = cn.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;
                command.CommandText = queryString;

                using (SafeDataReader dr = new SafeDataReader(command.ExecuteReader()))
                {
                    while (dr.Read())
                    {
                        this.Add(AcessoLinkServico.Get(cn.ConnectionString, dr));
                    }
                }
            }

            // TotalRowCount starts as the number of rows loaded, which stays correct for unpaged
            // fetches and for single-row windows where RowStart equals RowEnd.
            _totalRowCount = this.Count;
            // For a real window, a full page means more rows may exist, so the count query
            // supplies the total. A short page must be the last one, so the total is its last row
            // number. For example, RowStart 21 and RowEnd 30 returning 4 rows gives 4 + 21 - 1 =
            // 24.
            if (criteria.RowStart > 0 && criteria.RowEnd > 0 && criteria.RowStart != criteria.RowEnd)
            {
                // The window size is RowEnd - RowStart + 1; for 21 to 30 that is 10 rows.
                if (((criteria.RowEnd - criteria.RowStart) + 1) == this.Count)
                {
                    // With RetrieveTotalRowCount false, a full page keeps TotalRowCount equal to
                    // the page size.
                    if (criteria.RetrieveTotalRowCount)
                        _totalRowCount = GetCount(criteria.Filter);
                }
                else
                    _totalRowCount = (this.Count + criteria.RowStart) - 1;
            }
        }
        #endregion

        /// <summary>
        /// Returns a clone of an item in the collection with a give Id.
        /// </summary>
        public AcessoLinkServico FindBy(Guid id)
        {
            // Does a linear scan and returns the instance held in the list; when Ids repeat, the
            // first match wins. The method throws ArgumentException instead of returning null when
            // no item matches.
            foreach (var item in this)
                if (item.Id.Equals(id)) return item;

            throw new ArgumentException("Elemento não encontrado na lista");
        }
        #endregion

        #region [Mensagem]
        /// <summary>
        /// Like each TryGet method below, this sets the out value first so that callers see null
        /// after a failure. It then calls the throwing method and hands any exception to
        /// ExceptionHandlerBlock.CatchGetBlock, which records it in the returned Mensagem.
        /// </summary>
        public static Mensagem TryGet(string filter, out AcessoLinkServicoViewListInfo businessObject)
        {
            var mensagem = new Mensagem();
            businessObject = null;
            try
            {
                businessObject = Get(filter);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }
            return mensagem;
        }

        public static Mensagem TryGet(string filter, string sortOrder, out AcessoLinkServicoViewListInfo businessObject)
        {
            var mensagem = new Mensagem();
            businessObject = null;
            try
            {
                businessObject = Get(filter, sortOrder);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }
            return mensagem;
        }

        public static Mensagem TryGet(string filter, string sortOrder, int rowStart, int rowEnd, out AcessoLinkServicoViewListInfo businessObject)
        {
            var mensagem = new Mensagem();
            businessObject = null;
            try
            {
                businessObject = Get(filter, sortOrder, rowStart, rowEnd);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }
            return mensagem;
        }

        public static Mensagem TryGetById(Guid id, out AcessoLinkServicoViewListInfo businessObject)
        {
            Mensagem mensagem = new Mensagem();
            businessObject = null;
            try
            {
                businessObject = GetById(id);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }
            return mensagem;
        }

        public static Mensagem TryGetCount(string filter, out int count)
        {
            var mensagem = new Mensagem();
            // Stays 0 when GetCount throws, so callers must check the Mensagem to tell a failure
            // from an empty result.
            count = 0;
            try
            {
                count = GetCount(filter);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }
            return mensagem;
        }

        public static Mensagem TryGetAtivo(out AcessoLinkServicoViewListInfo businessObject)
        {
            var mensagem = new Mensagem();
            businessObject = null;

            try
            {
                // Selects only active links, ordered by product.
                businessObject = Get(" AcessoLinkAtivo = 1 ", "Produto ASC");
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }
            return mensagem;
        }

        public static Mensagem TryGetByAtivoProduto(ProdutoEnum produto, out AcessoLinkServicoViewListInfo businessObject)
        {
            var mensagem = new Mensagem();
            businessObject = null;

            try
            {
                // The enum member name becomes a quoted string literal compared against the
                // Produto column.
                var filter = string.Format(" Produto = '{0}' AND AcessoLinkAtivo = 1 ", produto.ToString());

                businessObject = Get(filter, "Servico ASC");
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }
            return mensagem;
        }

        public static Mensagem TryGetByProduto(ProdutoEnum produto, out AcessoLinkServicoViewListInfo businessObject)
        {
            var mensagem = new Mensagem();
            businessObject = null;

            try
            {
                // Same as TryGetByAtivoProduto but without the active condition, so it includes
                // inactive links.
                var filter = string.Format(" Produto = '{0}' ", produto.ToString());

                businessObject = Get(filter, "Servico ASC");
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }
            return mensagem;
        }

        public static Mensagem TryGetByAcessoLinkIdProduto(ProdutoEnum produto, Guid acessoLinkId, out AcessoLinkServicoViewListInfo businessObject)
        {
            var mensagem = new Mensagem();
            businessObject = null;

            try
            {
                // No sort order is passed, so the row order is whatever the view returns.
                var filter = string.Format("Produto = '{0}' AND AcessoLinkId = '{1}' AND AcessoLinkAtivo = 1 ", produto.ToString(), acessoLinkId);

                businessObject = Get(filter);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }
            return mensagem;
        }

        public static Mensagem TryGetByAcessoLinkId(Guid acessoLinkId, out AcessoLinkServicoViewListInfo businessObject)
        {
            var mensagem = new Mensagem();
            businessObject = null;

            try
            {
                var filter = string.Format(" AcessoLinkAtivo = 1 AND AcessoLinkId = '{0}' ", acessoLinkId);

                businessObject = Get(filter, "Servico ASC");
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }
            return mensagem;
        }

        public static Mensagem TryGet(Guid acessoLinkId, ProdutoEnum produto, out List<AcessoLinkServico> acessoLinkServicoList)
        {
            // acessoLinkId is a copy here, so the replacement id and the changed flag from the ref
            // overload are discarded.
            bool acessoIdAlterado = false;

            return TryGet(ref acessoLinkId, produto, out acessoLinkServicoList, out acessoIdAlterado);
        }

        /// <summary>
        /// Builds the active services for the product and puts the item whose AcessoLinkId matches
        /// first. When no item matches, it replaces acessoLinkId with the AcessoLinkId of the first
        /// list entry and sets acessoIdAlterado.
        /// </summary>
        public static Mensagem TryGet(ref Guid acessoLinkId, ProdutoEnum produto, out List<AcessoLinkServico> acessoLinkServicoList, out bool acessoIdAlterado)
        {
            Mensagem mensagem = new Mensagem();
            acessoLinkServicoList = new List<AcessoLinkServico>();
            AcessoLinkServico linkSelecionado = null;
            acessoIdAlterado = false;

            try
            {
                AcessoLinkServicoViewListInfo ativoListInfo;
                // Replaces the fresh Mensagem. On failure, the method returns early with an empty
                // list and leaves acessoLinkId unchanged.
                mensagem = TryGetByAtivoProduto(produto, out ativoListInfo);
                if (!mensagem.Sucesso)
                    return mensagem;

                foreach (var item in ativoListInfo)
                {
                    // If several items share the id, the last one in fetch order is selected.
                    if (item.AcessoLinkId == acessoLinkId)
                        linkSelecionado = item;

                    // Inserting at index 0 reverses the "Servico ASC" fetch order. For example,
                    // fetched A, B, C becomes C, B, A.
                    acessoLinkServicoList.Insert(0, item);
                }

                if (linkSelecionado == null)
                {
                    // Takes its id from the last fetched row. An empty result makes the index
                    // throw ArgumentOutOfRangeException, which the catch below records in
                    // mensagem.
                    acessoLinkId = acessoLinkServicoList[0].AcessoLinkId;
                    acessoIdAlterado = true;
                }
                else
                {
                    // Removing and reinserting moves the selected item to the front and leaves the
                    // others in reversed order.
                    acessoLinkServicoList.Remove(linkSelecionado);
                    acessoLinkServicoList.Insert(0, linkSelecionado);
                }
            }
            catch (Exception ex)
            {
                // Items added before the exception stay in acessoLinkServicoList.
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }
            return mensagem;
        }
        #endregion
    }
}
