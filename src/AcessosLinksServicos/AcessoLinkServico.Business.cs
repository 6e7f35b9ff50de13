/*
 * Persists one link-service record, which ties a link id to a service name, an application name
 * and a product value, through CSLA's data portal and four stored procedures. Callers use the
 * factory methods New, Get and Delete, or the Try wrappers that turn exceptions into a Mensagem,
 * or build it as a child straight from a data reader. Fetching fills both the editable fields and
 * read-only link details (name, protocol, region, domain, active flag). It also records the
 * connection string, so a later update goes back to the same database. Insert and update either
 * reuse ExistingConnection or open their own connection, and SQL errors pass through
 * CheckDataBaseRules before they surface.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using CoreLibrary;
using Csla;
using Csla.Data;
using Csla.Validation;
using OtimizaCoreSF;
using OWSSDK;

namespace Acesso.Library.AcessosLinksServicos
{
	[Serializable]
	public class AcessoLinkServico : BusinessBase<AcessoLinkServico>
	{
		#region Variáveis de instância

		/// <summary>
		/// Connection string used by DataPortal_Update when no ExistingConnection is set; fetch,
		/// insert and the reader-based Get overwrite it, so an update targets the database the
		/// object came from.
		/// </summary>
		private string _databaseConnection = Database.AcessoConnection;

		#region Identificadores

		private Guid _id = Guid.NewGuid();
		private Guid _acessoLinkId = Guid.Empty;

		#endregion

		#region Atributos de Dados

		private string _servico = string.Empty;
		private string _aplicacao = string.Empty;
		private ProdutoEnum _produto;

		#endregion

		#region Atributos de Trabalho

		private string _acessoLinkNome = string.Empty;
		private string _acessoLinkProtocolo = string.Empty;
		private string _acessoLinkRegiao = string.Empty;
		private string _acessoLinkDominio = string.Empty;
		private bool _acessoLinkAtivo;

		#endregion

		#endregion

        /// <summary>
        /// When set, insert and update run on this connection and neither open nor dispose it, so
        /// the caller owns its lifetime and any transaction on it.
        /// </summary>
        public OtmSqlConnection ExistingConnection { get; set; }

		#region Propriedades de Tela

		#region Identificadores

		[System.ComponentModel.DataObjectField(true, false)]
		public Guid Id
		{
			get { return _id; }
		}

		public Guid AcessoLinkId
		{
			get { return _acessoLinkId; }
			set
			{
				if (!_acessoLinkId.Equals(value))
				{
					_acessoLinkId = value;
					PropertyHasChanged("AcessoLinkId");
				}
			}
		}

		#endregion

		#region Propriedades de Dados

		public string Servico
		{
			get { return _servico; }
			set
			{
				// Null becomes empty and whitespace is trimmed before comparing, so "  abc " and
				// "abc" count as the same value and raise no change.
				value = (value ?? string.Empty).Trim();
				if (!_servico.Equals(value))
				{
					_servico = value;
					PropertyHasChanged("Servico");
				}
			}
		}

		public string Aplicacao
		{
			get { return _aplicacao; }
			set
			{
				value = (value ?? string.Empty).Trim();
				if (!_aplicacao.Equals(value))
				{
					_aplicacao = value;
					PropertyHasChanged("Aplicacao");
				}
			}
		}

		public ProdutoEnum Produto
		{
			get { return _produto; }
			set
			{
				if (!_produto.Equals(value))
				{
					_produto = value;
					PropertyHasChanged("Produto");
					// ProdutoString is derived from _produto, so it is flagged too, letting
					// bindings and the ProdutoString rules see the new value.
					PropertyHasChanged("ProdutoString");
				}
			}
		}

		public string ProdutoString
		{
			get { return _produto.ToString(); }
		}

		#endregion

		#region Propriedades de Trabalho

		public string AcessoLinkNome
		{
			get { return _acessoLinkNome; }
		}

		public string AcessoLinkProtocolo
		{
			get { return _acessoLinkProtocolo; }
		}

		public string AcessoLinkRegiao
		{
			get { return _acessoLinkRegiao; }
		}

		public string AcessoLinkDominio
		{
			get { return _acessoLinkDominio; }
		}

        public bool AcessoLinkAtivo
        {
            get { return _acessoLinkAtivo; }
        }
                
        public ServiceEndPoint ServiceEndPoint
        {
            get
            {
                // A new ServiceEndPoint is built on every read from the current protocol, region
                // and domain fields.
                return new ServiceEndPoint(_acessoLinkProtocolo, _acessoLinkRegiao, _acessoLinkDominio);
            }
        }

		#endregion

        #endregion

		#region Metodos de Acesso à Base de Dados
		/// <summary>
		/// Retorna o Id único do Objeto.
		/// </summary>
		protected override object GetIdValue()
		{
			return _id;
		}
		#endregion

		#region Regras de Validação

			#region Regras Adicionais ao Modelo Padrão

			/// <summary>
			/// Empty hook; AddBusinessRules calls it after the common rules, so rules added here
			/// run alongside them.
			/// </summary>
			private void AddCustomRules()
			{
			}

			#endregion

			#region Regras definidas no Modelo Padrão

			private void AddCommonRules()
			{
				#region Servico

				ValidationRules.AddRule(CommonRules.StringRequired, "Servico");
				ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs("Servico", 255));

				#endregion

				#region Aplicacao

				ValidationRules.AddRule(CommonRules.StringRequired, "Aplicacao");
				ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs("Aplicacao", 255));

				#endregion

				#region Produto

				// The Produto rules are attached to its string form because StringRequired and
				// StringMaxLength work on string properties.
				ValidationRules.AddRule(CommonRules.StringRequired, "ProdutoString");
				ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs("ProdutoString", 50));
				// Changing Produto reruns the rules of ProdutoString, and the true flag makes the
				// dependency run both ways.
				ValidationRules.AddDependantProperty("Produto", "ProdutoString", true);

				#endregion

			}

			protected override void AddBusinessRules()
			{
				AddCommonRules();
				AddCustomRules();
			}

			#endregion
		#endregion

		#region Authorization Rules
		#region Acesso

		public static bool CanGetObject()
		{
			return ApplicationContext.User.IsInRole("AcessoGet");
		}

		public static bool CanAddObject()
		{
			return ApplicationContext.User.IsInRole("AcessoAdd");
		}

		public static bool CanUpdateObject()
		{
			return ApplicationContext.User.IsInRole("AcessoUpdate");
		}

		public static bool CanDeleteObject()
		{
			return ApplicationContext.User.IsInRole("AcessoDelete");
		}
		#endregion
		#region RQAAcesso

		public static bool RQACanGetObject()
		{
			return ApplicationContext.User.IsInRole("RQAAcessoGet");
		}

		public static bool RQACanAddObject()
		{
			return ApplicationContext.User.IsInRole("RQAAcessoAdd");
		}

		public static bool RQACanUpdateObject()
		{
			return ApplicationContext.User.IsInRole("RQAAcessoUpdate");
		}

		public static bool RQACanDeleteObject()
		{
			return ApplicationContext.User.IsInRole("RQAAcessoDelete");
		}

		#endregion
		#endregion

		#region Metodos de Fabrica
		protected AcessoLinkServico()
		{
		}

		public static AcessoLinkServico New()
		{
			// DataPortal_Create checks rules, so a new object starts with its required-field rules
			// already broken until Servico and Aplicacao are filled.
			return DataPortal.Create<AcessoLinkServico>();
		}

		public static AcessoLinkServico Get(Guid id)
		{
			return DataPortal.Fetch<AcessoLinkServico>(new Criteria(id));
		}

		public static int Delete(Guid id)
		{
			var criteria = new DeleteCriteria(id);
			DataPortal.Delete(criteria);
			// ExecuteDelete writes the affected row count into the criteria; the value returned is
			// what that instance holds after the portal call.
			return criteria.RowCount;
		}

		internal static AcessoLinkServico NewChild()
		{
			var child = new AcessoLinkServico();
			// A child built directly skips DataPortal_Create, so rules are checked here to give
			// the same initial broken-rule state.
			child.ValidationRules.CheckRules();
			return child;
		}
		
		internal static AcessoLinkServico Get(string databaseConnection, SafeDataReader dr)
		{
			AcessoLinkServico child = new AcessoLinkServico();
			// Recording the caller's connection string lets a later DataPortal_Update on this
			// child open that same database.
			child._databaseConnection = databaseConnection;
			child.Fetch(dr);
			return child;
		}

		private void Fetch(SafeDataReader dr)
		{
			FetchObject(dr);
			FetchChildren(dr);
			// MarkOld makes the next Save run DataPortal_Update instead of DataPortal_Insert.
			MarkOld();
		}
		#endregion

		#region Metodos de Acesso a Base de Dados

		[RunLocal]
		protected override void DataPortal_Create()
		{
			// RunLocal keeps creation on the client; only rule checking is needed because field
			// initializers already set defaults.
			ValidationRules.CheckRules();
		}

		private void DataPortal_Fetch(Criteria criteria)
		{
			using (var cn = new OtmSqlConnection(Database.AcessoConnection))
			{
				try
				{
					cn.Open();
				}
				catch (Exception ex)
				{
					// Open failures are wrapped with the connection so the caller gets a
					// DatabaseConnectionException instead of the raw error.
					throw new DatabaseConnectionException(cn.SqlConnection, ex);
				}
				ExecuteFetch(cn, criteria);
			}
		}

		private void ExecuteFetch(OtmSqlConnection cn, Criteria criteria)
		{
			using (var cm = cn.CreateCommand())
			{
				cm.CommandType = CommandType.StoredProcedure;
				cm.CommandText = "Acessos_LinksServicos_Get";
				cm.Parameters.AddWithValue("@Id", criteria.Id);

				using (var dr = new SafeDataReader(cm.ExecuteReader()))
				{
					// When ReadData reports false, the fields keep their defaults and only the
					// rules are rechecked before returning.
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

		private void FetchObject(SafeDataReader dr)
		{
			#region Informações do Objeto

			try
			{
                #region Identificadores
			
				_id					= dr.GetGuid("Id");
                _acessoLinkId       = dr.GetGuid("AcessoLinkId");
			
				#endregion

                #region Atributos de Dados

				_servico			= dr.GetString("Servico");
				_aplicacao			= dr.GetString("Aplicacao");
                _produto            = Enums.GetProdutoEnum(dr.GetString("Produto"));
				
				#endregion

				#region Atributos de Trabalho
				
                _acessoLinkNome = dr.GetString("AcessoLinkNome");
                _acessoLinkProtocolo = dr.GetString("AcessoLinkProtocolo");
                _acessoLinkRegiao = dr.GetString("AcessoLinkRegiao");
                _acessoLinkDominio = dr.GetString("AcessoLinkDominio");
                _acessoLinkAtivo = dr.GetBoolean("AcessoLinkAtivo");
				
				#endregion
			}
			catch (Exception ex)
			{
				// Any reader error, such as a missing column or an unexpected null, is rethrown as
				// DataReaderException, and the rule check below is skipped.
				throw new DataReaderException(ex);
			}
			
			#endregion

			// Rules are rechecked after loading so the broken-rule list matches the stored data.
			ValidationRules.CheckRules();
		}

		private void FetchChildren(SafeDataReader dr)
		{
		}

		protected override void DataPortal_Insert()
		{
			// Both branches run the same steps; only the source and ownership of the connection
			// differ.
			if (ExistingConnection != null)
			{
				ExecuteInsert(ExistingConnection);
				UpdateChildren(ExistingConnection);
			}
			else
			{
				using (var cn = new OtmSqlConnection(Database.AcessoConnection))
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
		}

		private void ExecuteInsert(OtmSqlConnection cn)
		{
			using (var cm = cn.CreateCommand())
			{
				cm.CommandType = CommandType.StoredProcedure;
				cm.CommandText = "Acessos_LinksServicos_Add";
				AddInsertParameters(cm);
				try
				{
					cm.ExecuteNonQuery();
					// The connection string is recorded only after a successful insert, for use by
					// later updates.
					_databaseConnection = cn.ConnectionString;

				}
				catch (SqlException ex)
				{
					// CheckDataBaseRules always throws, so a failed insert never reaches the
					// connection-string assignment.
					CheckDataBaseRules(ex);
				}
			}
		}

		private void AddInsertParameters(OtmSqlCommand cm)
		{
			#region Parâmetros do Comando

			cm.Parameters.AddWithValue("@Id", _id);
			cm.Parameters.AddWithValue("@AcessoLinkId", _acessoLinkId);
			cm.Parameters.AddWithValue("@Servico", _servico);
			cm.Parameters.AddWithValue("@Aplicacao", _aplicacao);
			// The product is stored as its enum name; FetchObject converts it back through
			// Enums.GetProdutoEnum.
			cm.Parameters.AddWithValue("@Produto", _produto.ToString());
		
			#endregion
		}

		protected override void DataPortal_Update()
		{  
			if (ExistingConnection != null)
			{
				// The stored procedure runs only for dirty objects, while UpdateChildren runs
				// either way.
				if (IsDirty)
					ExecuteUpdate(ExistingConnection);
				UpdateChildren(ExistingConnection);
			}
			else
			{
				// Uses _databaseConnection rather than the default connection, so an object
				// fetched from another database is saved back there.
				using (var cn = new OtmSqlConnection(_databaseConnection))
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
						ExecuteUpdate(cn);
					UpdateChildren(cn);
				}
			}
		}

		private void ExecuteUpdate(OtmSqlConnection cn)
		{
			using (var cm = cn.CreateCommand())
			{
				cm.CommandType = CommandType.StoredProcedure;
				cm.CommandText = "Acessos_LinksServicos_Update";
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
			#region Parâmetros do Comando

			cm.Parameters.AddWithValue("@Id", _id);
			cm.Parameters.AddWithValue("@AcessoLinkId", _acessoLinkId);
			cm.Parameters.AddWithValue("@Servico", _servico);
			cm.Parameters.AddWithValue("@Aplicacao", _aplicacao);
            cm.Parameters.AddWithValue("@Produto", _produto.ToString());
		
			#endregion
		}


		private void UpdateChildren(OtmSqlConnection cn)
		{
		}

		protected override void DataPortal_DeleteSelf()
		{
			// Deletes by the object's own Id through the same path as the static Delete.
			DataPortal_Delete(new DeleteCriteria(_id));
		}

		private void DataPortal_Delete(DeleteCriteria criteria)
		{
			using (var cn = new OtmSqlConnection(Database.AcessoConnection))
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
			using (var cm = cn.CreateCommand())
			{
				cm.CommandType = CommandType.StoredProcedure;
				cm.CommandText = "Acessos_LinksServicos_Delete";
				cm.Parameters.AddWithValue("@Id", criteria.Id);
				try
				{
					// The number of affected rows is stored on the criteria so Delete can return
					// it; 0 means no row had that Id.
					criteria.RowCount = cm.ExecuteNonQuery();

				}
				catch (SqlException ex)
				{
					CheckDataBaseRules(ex);

				}
			}

		}
		#endregion

		#region Internal Child Methods

		internal static AcessoLinkServico GetChild(SafeDataReader dr)
		{
			AcessoLinkServico child = new AcessoLinkServico();
			// Unlike Get(databaseConnection, dr), this leaves _databaseConnection at its default.
			child.FetchObject(dr);
			child.MarkOld();
			return child;
		}

		internal void DeleteChild(OtmSqlConnection cn)
		{
			// Returns without deleting when the object is not dirty, or when it is new and has no
			// stored row.
			if (!IsDirty)		return;
			if (IsNew)			return;

			ExecuteDelete(cn, new DeleteCriteria(_id));
			// After the row is removed the object is marked new, so saving it again would run an
			// insert.
			MarkNew();
		}



		#endregion

		#region Business Rules



		public override AcessoLinkServico Save()
		{
			return base.Save();
		}

		private void CheckDataBaseRules(SqlException ex)
		{
			#region Regra IX_Acessos_Links_AcessoLinkId_Produto
			
			// A message naming this index means the insert or update repeated a link id and
			// product pair already stored, so a readable validation message naming the product is
			// thrown instead.
			if (ex.Message.Contains("IX_Acessos_Links_AcessoLinkId_Produto"))
			{
				throw new DatabaseValidationException(string.Format("O Produto '{0}' já está configurado para usar o link de acesso ao webservice escolhido.", ProdutoString));
			}
			
			#endregion

			#region Regras de tratamento da mensagem retornada pelo banco que use RAISERROR

			// SQL Server gives RAISERROR messages without a number the error number 50000, so the
			// procedure's own text is passed on as a validation error.
			if (ex.Number == 50000)
			{
				throw new DatabaseValidationException(ex.Message);
			}

			#endregion

			// Any other SqlException is rethrown unchanged; this method never returns normally.
			throw ex;
		}
		#endregion

		#region Otimiza CoreSF

		#region TryGet

		public static Mensagem TryGet(Guid id, out AcessoLinkServico businessObject, bool verificarHasData)
		{
			Mensagem mensagem = new Mensagem();
			businessObject = null;
			try
			{
				businessObject = Get(id);
			}
			catch (Exception ex)
			{
				ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
				return mensagem;
			}
			// With verificarHasData set, a fetch that found no row becomes a "record not found"
			// message naming the type, while businessObject still holds the empty instance.
			if (verificarHasData && !businessObject.HasData)
			{
				mensagem = new Mensagem(string.Format(MensagemErroSF.RegistroNaoEncontrado, businessObject.GetType().Name));
				return mensagem;
			}

			return mensagem;
		}

		/// <summary>
		/// Tenta obter um objeto da base de dados e retorna uma mensagem com
		/// o resultado da operação. Se o retorno for uma mensagem sem texto,
		/// então a operação teve sucesso.
		/// </summary>
		public static Mensagem TryGet(Guid id, out AcessoLinkServico businessObject)
		{
			return TryGet(id, out businessObject, true);
		}

		#endregion

		#region TryNew

		public static Mensagem TryNew(out AcessoLinkServico businessObject)
		{
			Mensagem mensagem = new Mensagem();
			businessObject = null;

			try
			{
				businessObject = New();
			}
			catch (Exception ex)
			{
				// On failure businessObject stays null and the message carries the error.
				ExceptionHandlerBlock.CatchNewBlock(ex, ref mensagem);
			}

			return mensagem;
		}

		#endregion

		#region TryDelete

		public static Mensagem TryDelete(Guid id)
		{
			Mensagem mensagem = new Mensagem();

			try
			{
				Delete(id);
			}
			catch (Exception ex)
			{
				ExceptionHandlerBlock.CatchDeleteBlock(ex, ref mensagem);
			}

			return mensagem;
		}

		#endregion

		#region TrySave

		public static Mensagem TrySave(ref AcessoLinkServico businessObject)
		{
			Mensagem mensagem = new Mensagem();

			try
			{
				if (businessObject == null) throw new ArgumentNullException("businessObject");
			}
			catch (Exception ex)
			{
				// The null argument is reported as a message with its stack trace instead of
				// escaping as an exception.
				mensagem = new Mensagem(string.Format(MensagemDefeitoSF.ArgumentoNulo, ex.StackTrace));
				return mensagem;
			}

			try
			{
				// An invalid object is not sent to the database; the message lists its broken
				// rules.
				if (!businessObject.IsValid)
				{
					mensagem = new Mensagem(string.Format(MensagemErroSF.ObjetoNaoValido, businessObject.BrokenRulesCollection.ToString()));
					return mensagem;
				}
				// ApplyEdit commits any open edit level before Save.
				businessObject.ApplyEdit();
				// Save returns the saved instance, so the ref parameter is replaced with it.
				businessObject = businessObject.Save();
			}
			catch (Exception ex)
			{
				ExceptionHandlerBlock.CatchSaveBlock(ex, ref mensagem);
			}

			return mensagem;
		}

		#endregion

		#endregion

		#region Criteria

		[Serializable]
		protected class Criteria
		{
			public Guid Id;

			public Criteria(Guid id)
			{
				Id = id;
			}
		}

		[Serializable]
		protected class DeleteCriteria
		{
			public Guid Id;
			/// <summary>
			/// Filled by ExecuteDelete with the row count from ExecuteNonQuery.
			/// </summary>
			public int RowCount;

			public DeleteCriteria(Guid id)
			{
				Id = id;
			}
		}

		#endregion
	}
}
