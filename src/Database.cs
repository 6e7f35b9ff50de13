/*
 * Holds the access database connection string in a static field. The value is read from the
 * AcessoConnectionString app setting the first time it is needed.
 */
namespace Acesso.Library
{
    public class Database
    {
        #region Membros
        
        private static string _acessoConnection = string.Empty;

        #endregion
        
        #region Propriedades
        
        public static string AcessoConnection 
        {
            get
            {
                // Only an empty cached value triggers a read from configuration, so any value
                // assigned through the setter is kept.
                if (_acessoConnection == string.Empty)
                    _acessoConnection = System.Configuration.ConfigurationManager.AppSettings["AcessoConnectionString"];
                return _acessoConnection;
            }
            set
            {
                _acessoConnection = value;
                // The new value is also written to the AcessoConnectionString key in the app
                // settings collection.
                System.Configuration.ConfigurationManager.AppSettings["AcessoConnectionString"] = _acessoConnection;
            }
        }

        #endregion
    }
}
