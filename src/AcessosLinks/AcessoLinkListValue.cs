/*
 * Loads a read-only list of Guid keys and name strings through the CSLA data portal, from the
 * Acessos_Links_GetListValue stored procedure on the Database.AcessoConnection connection. Each
 * public Get overload builds a FilterCriteria and passes it to DataPortal.Fetch, which runs
 * DataPortal_Fetch to fill the list. When the string overload is used, one entry holding that text
 * is added before the database rows.
 */
namespace Acesso.Library.AcessosLinks
{
    [System.Serializable]
    public class AcessoLinkListValue : Csla.NameValueListBase<System.Guid, string>
    {

        #region Construtor

        /// <summary>
        /// Private so that instances are created only by the data portal through the Get factory
        /// methods.
        /// </summary>
        private AcessoLinkListValue()
        {}
        #endregion
        #region Métodos

        #region Factory Methods
        /// <summary>
        /// Busca todos os links
        /// </summary>
        /// <returns>Um AcessoLinkListValue</returns>
        public static AcessoLinkListValue Get()
        {
            return Csla.DataPortal.Fetch<AcessoLinkListValue>(new FilterCriteria());
        }

        /// <summary>
        /// Busca todos os links
        /// </summary>
        /// <param name="initialValue">Valor inicial</param>
        /// <returns>Um AcessoLinkListValue</returns>
        public static AcessoLinkListValue Get(string initialValue)
        {
            return Csla.DataPortal.Fetch<AcessoLinkListValue>(new FilterCriteria(initialValue));
        }
        #endregion

        private void DataPortal_Fetch(FilterCriteria criteria)
        {
            // List-changed notifications are turned off during the fill so that bound consumers
            // are not notified once per Add, and they are turned back on after the connection is
            // disposed.
            RaiseListChangedEvents = false;
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(Database.AcessoConnection))
            {
                using (System.Data.SqlClient.SqlCommand cmd = conn.CreateCommand())
                {
                    conn.Open();
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "Acessos_Links_GetListValue";

                    using (Csla.Data.SafeDataReader dr = new Csla.Data.SafeDataReader(cmd.ExecuteReader()))
                    {
                        // The list is read-only outside this method, so it is opened for Add calls
                        // here and locked again once every row is added.
                        IsReadOnly = false;
                        if (criteria.InitialValueEnabled)
                            Add(new NameValuePair(System.Guid.Empty, criteria.InitialValue));
                        while (dr.Read())
                            Add(new NameValuePair(dr.GetGuid("Id"), dr.GetString("Nome")));
                        IsReadOnly = true;
                    }
                }
            }
            RaiseListChangedEvents = true;
        }
        #region Critérios

        /// <summary>
        /// Critério de Filtro
        /// </summary>
        [System.Serializable]
        private class FilterCriteria
        {
            /// <summary>
            /// This flag is separate from the text so that the code can tell "no initial entry"
            /// apart from an initial entry whose text is empty.
            /// </summary>
            public bool InitialValueEnabled = false;

            public string InitialValue = string.Empty;

            /// <summary>
            /// Inicializa os critérios para requisição de lista de links
            /// </summary>
            /// <param name="initialValue">Valor inicial</param>
            public FilterCriteria(string initialValue)
            {
                InitialValue = initialValue;
                // Any string passed to this constructor, including an empty one, turns on the
                // initial entry.
                InitialValueEnabled = true;
            }

            /// <summary>
            /// Inicializa os critérios para requisição de lista de links
            /// </summary>
            public FilterCriteria()
            {}
        }
        #endregion

        #endregion
    }
}
