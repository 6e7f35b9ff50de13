/*
 * Editable CSLA business object for one link record holding a name, protocol, region, domain and
 * active flag, loaded and saved through the Acessos_Links_* stored procedures. Public factories go
 * through the DataPortal, which calls DataPortal_Create, DataPortal_Fetch, DataPortal_Insert,
 * DataPortal_Update or DataPortal_Delete. List loaders instead build objects from a reader through
 * the internal Get(databaseConnection, dr) path. Insert, update and delete reuse
 * ExistingConnection when a caller has set it, and otherwise open a connection of their own. SQL
 * errors from writes pass through CheckDataBaseRules to become readable validation messages, and
 * the Try* wrappers return failures as a Mensagem instead of throwing.
 */
using System;
using Csla;
using Csla.Data;
using System.Data.SqlClient;
using System.Data;
using Csla.Validation;
using CoreLibrary;
using OWSSDK;

namespace Acesso.Library.AcessosLinks
{
    [Serializable()]
    public class AcessoLink : BusinessBase<AcessoLink>
    {
        /// <summary>
        /// Protected so callers create instances through New, Get or the internal child factories.
        /// </summary>
        protected AcessoLink()
        { /* require use of factory method */ }

        /// <summary>
        /// When set, insert, update and delete run on this caller-supplied connection and neither
        /// open nor dispose it, so several objects can share one connection.
        /// </summary>
        private CoreLibrary.OtmSqlConnection _existingConnection;
        public CoreLibrary.OtmSqlConnection ExistingConnection
        {
            get { return _existingConnection; }
            set { _existingConnection = value; }
        }

        /// <summary>
        /// Connection string used only by the own-connection path of DataPortal_Update; it starts
        /// as Database.AcessoConnection and is replaced by the string of the connection a row was
        /// fetched or inserted on.
        /// </summary>
        private string _databaseConnection = Database.AcessoConnection;

        #region Business Methods

        /// <summary>
        /// A new object gets a fresh Guid at once, so the key exists before insert and is sent to
        /// Acessos_Links_Add; FetchObject replaces it with the stored value.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        /// <summary>
        /// Marks Id as primary key and not identity for data-binding tools.
        /// </summary>
        [System.ComponentModel.DataObjectField(true, false)]
        public Guid Id
        {
            get
            {
                return _id;
            }
        }

        private string _nome = string.Empty;
        public string Nome
        {
            get { return _nome; }
            // Null becomes empty and blanks are trimmed before comparing, so setting "  abc " over
            // "abc" is no change and does not mark the object dirty; only a real change calls
            // PropertyHasChanged, which marks it dirty and rechecks the rules for Nome.
            set
            {
                if (value == null)
                    value = string.Empty;
                value = value.Trim();
                if (!_nome.Equals(value))
                {
                    _nome = value;
                    PropertyHasChanged("Nome");
                }
            }
        }


        private string _protocolo = string.Empty;
        public string Protocolo
        {
            get { return _protocolo; }
            // Same normalization as Nome; after trimming the value must be 1 to 5 characters to
            // pass the rules.
            set
            {
                if (value == null)
                    value = string.Empty;
                value = value.Trim();
                if (!_protocolo.Equals(value))
                {
                    _protocolo = value;
                    PropertyHasChanged("Protocolo");
                }
            }
        }

        private string _regiao = string.Empty;
        public string Regiao
        {
            get { return _regiao; }
            // Same normalization as Nome; Regiao has no validation rule, so an empty region is
            // accepted here.
            set
            {
                if (value == null)
                    value = string.Empty;
                value = value.Trim();
                if (!_regiao.Equals(value))
                {
                    _regiao = value;
                    PropertyHasChanged("Regiao");
                }
            }
        }

        private string _dominio = string.Empty;
        public string Dominio
        {
            get { return _dominio; }
            // Same normalization as Nome; required and at most 50 characters.
            set
            {
                if (value == null)
                    value = string.Empty;
                value = value.Trim();
                if (!_dominio.Equals(value))
                {
                    _dominio = value;
                    PropertyHasChanged("Dominio");
                }
            }
        }

        private bool _ativo;
        public bool Ativo
        {
            get { return _ativo; }
            set
            {
                // Only a changed value marks the object dirty.
                if (!_ativo.Equals(value))
                {
                    _ativo = value;
                    PropertyHasChanged("Ativo");
                }
            }
        }

        public ServiceEndPoint ServiceEndPoint
        {
            // Built anew on every read from the current fields, so it reflects unsaved edits.
            get
            {
                return new ServiceEndPoint(_protocolo, _regiao, _dominio);
            }
        }
        
        /// <summary>
        /// CSLA uses this value for equality, so two instances with the same Id compare equal.
        /// </summary>
        protected override object GetIdValue()
        {
            return _id;
        }

        #endregion

        #region Validation Rules

        private void AddCustomRules()
        {
        }

        private void AddCommonRules()
        {
            // Because the setter trims, a name of only spaces is empty and breaks the required
            // rule.
            ValidationRules.AddRule(CommonRules.StringRequired, "Nome");
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs("Nome", 50));

            ValidationRules.AddRule(CommonRules.StringRequired, "Protocolo");
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs("Protocolo", 5));

            // Regiao is left out on purpose here; only Nome, Protocolo and Dominio are checked.
            ValidationRules.AddRule(CommonRules.StringRequired, "Dominio");
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs("Dominio", 50));
        }

        /// <summary>
        /// Called by CSLA to register the rules that CheckRules later evaluates; common rules are
        /// added before custom ones.
        /// </summary>
        protected override void AddBusinessRules()
        {
            AddCommonRules();
            AddCustomRules();
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// RunLocal keeps DataPortal_Create on the client; the result is new, has its generated Id,
        /// and already shows the empty required fields as broken.
        /// </summary>
        public static AcessoLink New()
        {
            return DataPortal.Create<AcessoLink>();
        }

        /// <summary>
        /// When no row has this Id the DataPortal still returns an object, holding default values
        /// and a freshly generated Id, not null.
        /// </summary>
        public static AcessoLink Get(Guid id)
        {
            return DataPortal.Fetch<AcessoLink>(new Criteria(id));
        }

        /// <summary>
        /// Returns the RowCount that ExecuteDelete stores from ExecuteNonQuery's affected-row
        /// count.
        /// </summary>
        public static int Delete(Guid id)
        {
            DeleteCriteria criteria = new DeleteCriteria(id);
            DataPortal.Delete(criteria);
            return criteria.RowCount;
        }

        /// <summary>
        /// Built without the DataPortal; it stays new with its generated Id, and rules are checked
        /// so the empty required fields show as broken.
        /// </summary>
        internal static AcessoLink NewChild()
        {
            AcessoLink child = new AcessoLink();
            child.ValidationRules.CheckRules();
            return child;
        }

        /// <summary>
        /// Used by AcessoLinkViewListInfo for each reader row: keeps the list's connection string
        /// for later updates, reads the current row and marks the object old so a save runs an
        /// update, not an insert.
        /// </summary>
        internal static AcessoLink Get(string databaseConnection, SafeDataReader dr)
        {
            AcessoLink child = new AcessoLink();
            child._databaseConnection = databaseConnection;
            child.Fetch(dr);
            return child;
        }

        /// <summary>
        /// Order matters: fields and children are loaded first, then MarkOld clears the new and
        /// dirty state so the loaded object is seen as unchanged.
        /// </summary>
        private void Fetch(SafeDataReader dr)
        {
            FetchObject(dr);
            FetchChildren(dr);
            MarkOld();
        }

        [RunLocal]
        protected override void DataPortal_Create()
        {
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Always opens Database.AcessoConnection, even when ExistingConnection is set; a failed
        /// Open is rethrown as DatabaseConnectionException carrying the underlying SqlConnection.
        /// </summary>
        private void DataPortal_Fetch(Criteria criteria)
        {
            using (OtmSqlConnection cn = new OtmSqlConnection(Database.AcessoConnection))
            {
                try
                {
                    cn.Open();
                }
                catch (Exception ex)
                {
                    throw new DatabaseConnectionException(cn.SqlConnection, ex);
                }

                ExecuteFetch(cn, criteria);
            }
        }

        private void ExecuteFetch(OtmSqlConnection cn, Criteria criteria)
        {
            using (OtmSqlCommand cm = cn.CreateCommand())
            {
                cm.CommandType = CommandType.StoredProcedure;
                cm.CommandText = "Acessos_Links_Get";
                cm.Parameters.AddWithValue("@Id", criteria.Id);

                using (SafeDataReader dr = new SafeDataReader(cm.ExecuteReader()))
                {
                    // When ReadData returns false the object keeps its defaults and generated Id
                    // and only rechecks rules; otherwise the row is loaded and the connection
                    // string is kept for later updates.
                    if (!ReadData(dr))
                    {
                        ValidationRules.CheckRules();
                        return;
                    }
                    _databaseConnection = cn.ConnectionString;
                    FetchObject(dr);
                    FetchChildren(dr);
                }
            }
        }

        /// <summary>
        /// Writes the fields directly, bypassing the setters, so nothing is trimmed or marked
        /// changed; SafeDataReader turns NULL text into empty strings, and any read error, such as
        /// a missing column, is wrapped in DataReaderException.
        /// </summary>
        private void FetchObject(SafeDataReader dr)
        {
            try
            {
                _id = dr.GetGuid("Id");
                _nome = dr.GetString("Nome");
                _protocolo = dr.GetString("Protocolo");
                _regiao = dr.GetString("Regiao");
                _dominio = dr.GetString("Dominio");
                _ativo = dr.GetBoolean("Ativo");
            }
            catch (Exception ex)
            {
                throw new DataReaderException(ex);
            }

            // Rules run again after loading because stored data can break them; a 60-character
            // Nome read from the table loads fine but leaves the object invalid.
            ValidationRules.CheckRules();
        }

        private void FetchChildren(SafeDataReader dr)
        {
        }

        /// <summary>
        /// With ExistingConnection the caller keeps ownership; otherwise a connection to
        /// Database.AcessoConnection is opened for this call and disposed when the using block
        /// ends.
        /// </summary>
        protected override void DataPortal_Insert()
        {
            if (_existingConnection != null)
            {
                ExecuteInsert(_existingConnection);
                UpdateChildren(_existingConnection);
                return;
            }

            using (OtmSqlConnection cn = new OtmSqlConnection(Database.AcessoConnection))
            {
                try
                {
                    cn.Open();
                }
                catch (Exception ex)
                {
                    throw new DatabaseConnectionException(cn.SqlConnection, ex);
                }

                ExecuteInsert(cn);
                UpdateChildren(cn);
            }
        }

        /// <summary>
        /// A SqlException from the procedure goes to CheckDataBaseRules, which throws in every
        /// branch, so _databaseConnection is updated only after a successful insert.
        /// </summary>
        private void ExecuteInsert(OtmSqlConnection cn)
        {
            using (OtmSqlCommand cm = cn.CreateCommand())
            {
                cm.CommandType = CommandType.StoredProcedure;
                cm.CommandText = "Acessos_Links_Add";
                AddInsertParameters(cm);

                try
                {
                    cm.ExecuteNonQuery();
                    _databaseConnection = cn.ConnectionString;
                }
                catch (SqlException ex)
                {
                    CheckDataBaseRules(ex);
                }
            }
        }

        private void AddInsertParameters(OtmSqlCommand cm)
        {
            // The client-generated Id is sent, so the stored key matches Id without reading it
            // back.
            cm.Parameters.AddWithValue("@Id", _id);
            cm.Parameters.AddWithValue("@Nome", _nome);
            cm.Parameters.AddWithValue("@Protocolo", _protocolo);
            cm.Parameters.AddWithValue("@Regiao", _regiao);
            cm.Parameters.AddWithValue("@Dominio", _dominio);
            cm.Parameters.AddWithValue("@Ativo", _ativo);
        }

        /// <summary>
        /// The update command is skipped when nothing changed, but UpdateChildren still runs. The
        /// own-connection path opens _databaseConnection rather than Database.AcessoConnection, so
        /// an object loaded from a list updates the database it came from.
        /// </summary>
        protected override void DataPortal_Update()
        {
            if (_existingConnection != null)
            {
                if (IsDirty)
                {
                    ExecuteUpdate(_existingConnection);
                }
                UpdateChildren(_existingConnection);
                return;
            }

            using (OtmSqlConnection cn = new OtmSqlConnection(_databaseConnection))
            {
                try
                {
                    cn.Open();
                }
                catch (Exception ex)
                {
                    throw new DatabaseConnectionException(cn.SqlConnection, ex);
                }

                if (IsDirty)
                {
                    ExecuteUpdate(cn);
                }
                UpdateChildren(cn);
            }
        }

        private void ExecuteUpdate(OtmSqlConnection cn)
        {
            using (OtmSqlCommand cm = cn.CreateCommand())
            {
                cm.CommandType = CommandType.StoredProcedure;
                cm.CommandText = "Acessos_Links_Update";
                AddUpdateParameters(cm);

                try
                {
                    cm.ExecuteNonQuery();
                }
                catch (SqlException ex)
                {
                    CheckDataBaseRules(ex);
                }
            }
        }

        private void AddUpdateParameters(OtmSqlCommand cm)
        {
            // Sends the same six parameters as AddInsertParameters.
            cm.Parameters.AddWithValue("@Id", _id);
            cm.Parameters.AddWithValue("@Nome", _nome);
            cm.Parameters.AddWithValue("@Protocolo", _protocolo);
            cm.Parameters.AddWithValue("@Regiao", _regiao);
            cm.Parameters.AddWithValue("@Dominio", _dominio);
            cm.Parameters.AddWithValue("@Ativo", _ativo);
        }

        private void UpdateChildren(OtmSqlConnection cn)
        {
        }

        /// <summary>
        /// Called by CSLA when an object marked for deletion is saved; it reuses the criteria path
        /// with this object's Id.
        /// </summary>
        protected override void DataPortal_DeleteSelf()
        {
            DataPortal_Delete(new DeleteCriteria(_id));
        }

        private void DataPortal_Delete(DeleteCriteria criteria)
        {
            // Same connection choice as insert: reuse ExistingConnection, or open
            // Database.AcessoConnection for this call only.
            if (_existingConnection != null)
            {
                ExecuteDelete(_existingConnection, criteria);
                return;
            }

            using (OtmSqlConnection cn = new OtmSqlConnection(Database.AcessoConnection))
            {
                try
                {
                    cn.Open();
                }
                catch (Exception ex)
                {
                    throw new DatabaseConnectionException(cn.SqlConnection, ex);
                }

                ExecuteDelete(cn, criteria);
            }
        }

        private void ExecuteDelete(OtmSqlConnection cn, DeleteCriteria criteria)
        {
            using (OtmSqlCommand cm = cn.CreateCommand())
            {
                cm.CommandType = CommandType.StoredProcedure;
                cm.CommandText = "Acessos_Links_Delete";
                cm.Parameters.AddWithValue("@Id", criteria.Id);

                try
                {
                    // The affected-row count is stored in the criteria so Delete can return it.
                    criteria.RowCount = cm.ExecuteNonQuery();
                }
                catch (SqlException ex)
                {
                    // A foreign key violation here becomes the message that linked
                    // AcessoLinkServico records block the deletion.
                    CheckDataBaseRules(ex);
                }
            }
        }

        /// <summary>
        /// Like Get(databaseConnection, dr), but keeps the default connection string and does not
        /// call FetchChildren.
        /// </summary>
        internal static AcessoLink GetChild(SafeDataReader dr)
        {
            AcessoLink child = new AcessoLink();
            child.FetchObject(dr);
            child.MarkOld();
            return child;
        }

        internal void DeleteChild(OtmSqlConnection cn)
        {
            // Only an object that is both dirty and already stored is deleted; a clean or
            // never-saved object is left alone.
            if (!IsDirty) return;
            if (IsNew) return;

            ExecuteDelete(cn, new DeleteCriteria(_id));
            // After the row is gone the object is marked new, so it is no longer treated as
            // stored.
            MarkNew();
        }

        /// <summary>
        /// Callers must use the returned object, because CSLA's Save may return a different
        /// instance.
        /// </summary>
        public override AcessoLink Save()
        {
            return base.Save();
        }

        #endregion

        #region Criteria

        [Serializable()]
        protected class Criteria
        {
            public Guid Id;

            public Criteria(Guid id)
            {
                this.Id = id;
            }
        }

        [Serializable()]
        protected class DeleteCriteria
        {
            public Guid Id;
            public int RowCount;

            public DeleteCriteria(Guid id)
            {
                this.Id = id;
            }
        }

        #endregion

        #region Transactional Methods

        /// <summary>
        /// Turns a SqlException into a readable error by finding constraint names in its message:
        /// the unique index on Nome, the unique index on region plus domain, or the foreign key
        /// from AcessoLinkServico. Error number 50000, which SQL Server gives RAISERROR with ad hoc
        /// text, passes the procedure's own message through; anything else is rethrown. Every
        /// branch throws, so callers never continue past it.
        /// </summary>
        private void CheckDataBaseRules(SqlException ex)
        {
            if (ex.Message.Contains("IX_Acessos_Links_Nome"))
            {
                throw new DatabaseValidationException(string.Format("O AcessoLink '{0}' já existe no sistema.", this._nome));
            }
            else if (ex.Message.Contains("IX_Acessos_Links_Regiao_Dominio"))
            {
                throw new DatabaseValidationException(string.Format("O AcessoLink da região '{0}' e domínio '{1}' já existe no sistema.", this._regiao, this._dominio));
            }
            else if (ex.Message.Contains("FK_Acessos_LinksServicos_Acessos_Links"))
            {
                throw new DatabaseValidationException("O AcessoLink não pode ser excluido pois existe registro de AcessoLinkServico vinculado a ele.");
            }
            else if (ex.Number == 50000)
            {
                throw new DatabaseValidationException(ex.Message);
            }
            else
            {
                throw ex;
            }
        }

        #endregion

        #region TryMethods

        /// <summary>
        /// Exceptions from Get are turned into a message by CatchGetBlock and businessObject stays
        /// null. When verificarHasData is true and the object has no data, the object is still
        /// returned but the message names the type as a record not found.
        /// </summary>
        public static OtimizaCoreSF.Mensagem TryGet(Guid id, out AcessoLink businessObject, bool verificarHasData)
        {
            OtimizaCoreSF.Mensagem mensagem = new OtimizaCoreSF.Mensagem();
            businessObject = null;

            try
            {
                businessObject = Get(id);
            }
            catch (Exception ex)
            {
                OtimizaCoreSF.ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
                return mensagem;
            }

            if (verificarHasData && !businessObject.HasData)
            {
                mensagem = new OtimizaCoreSF.Mensagem(string.Format(OtimizaCoreSF.MensagemErroSF.RegistroNaoEncontrado, businessObject.GetType().Name));
                return mensagem;
            }

            return mensagem;
        }

        public static OtimizaCoreSF.Mensagem TryGet(Guid id, out AcessoLink businessObject)
        {
            // The two-argument form always checks HasData.
            return TryGet(id, out businessObject, true);
        }

        /// <summary>
        /// Exceptions are caught; on failure businessObject stays null and the message comes from
        /// CatchNewBlock.
        /// </summary>
        public static OtimizaCoreSF.Mensagem TryNew(out AcessoLink businessObject)
        {
            OtimizaCoreSF.Mensagem mensagem = new OtimizaCoreSF.Mensagem();
            businessObject = null;

            try
            {
                businessObject = AcessoLink.New();
            }
            catch (Exception ex)
            {
                OtimizaCoreSF.ExceptionHandlerBlock.CatchNewBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        public static OtimizaCoreSF.Mensagem TryDelete(Guid id)
        {
            OtimizaCoreSF.Mensagem mensagem = new OtimizaCoreSF.Mensagem();

            try
            {
                // The row count is discarded, so an Id with no row still returns the default
                // message.
                AcessoLink.Delete(id);
            }
            catch (Exception ex)
            {
                OtimizaCoreSF.ExceptionHandlerBlock.CatchDeleteBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        /// <summary>
        /// Passed by ref because Save returns the instance that replaces the caller's reference. A
        /// null argument yields a message built from the stack trace, an invalid object is not
        /// saved and the message lists its broken rules, and ApplyEdit commits any pending edit
        /// before saving. If Save throws, businessObject keeps the old instance.
        /// </summary>
        public static OtimizaCoreSF.Mensagem TrySave(ref AcessoLink businessObject)
        {
            OtimizaCoreSF.Mensagem mensagem = new OtimizaCoreSF.Mensagem();
            
            try
            {
                if (businessObject == null)
                    throw new ArgumentNullException("businessObject");
            }
            catch (Exception ex)
            {
                mensagem = new OtimizaCoreSF.Mensagem(string.Format(OtimizaCoreSF.MensagemDefeitoSF.ArgumentoNulo, ex.StackTrace));
                return mensagem;
            }

            try
            {
                if (!businessObject.IsValid)
                {
                    mensagem = new OtimizaCoreSF.Mensagem(string.Format(OtimizaCoreSF.MensagemErroSF.ObjetoNaoValido, businessObject.BrokenRulesCollection.ToString()));
                    return mensagem;
                }
                businessObject.ApplyEdit();
                businessObject = businessObject.Save();
            }
            catch (Exception ex)
            {
                OtimizaCoreSF.ExceptionHandlerBlock.CatchSaveBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        #endregion
    }
}
