using System;
using System.Data;
using System.Data.SqlClient;
using Csla;
using Csla.Data;

namespace Acesso.Library.AcessosLinksServicos
{
	[Serializable]
	public class AcessoLinkServicoListValue : NameValueListBase<Guid, string>
	{
		#region Data Access
		private void DataPortal_Fetch(FilterCriteria criteria)
		{
			RaiseListChangedEvents = false;
			using (var cn = new SqlConnection(Database.AcessoConnection))
			{
				using (var cm = cn.CreateCommand())
				{
					cn.Open();
					cm.CommandType = CommandType.StoredProcedure;
					cm.CommandText = "Acessos_LinksServicos_GetListValue";
					cm.Parameters.AddWithValue("@Produto", criteria.Produto);
					
					using (var dr = new SafeDataReader(cm.ExecuteReader()))
					{
						IsReadOnly = false;
						if (criteria.InitialValueEnabled)
							Add(new NameValuePair(Guid.Empty, criteria.InitialValue));
						while (dr.Read())
							Add(new NameValuePair(dr.GetGuid("Id"), dr.GetString("Nome")));
						IsReadOnly = true;
					}
				}
			}
			RaiseListChangedEvents = true;
		}
		#endregion

		#region Factory methods

		private AcessoLinkServicoListValue()
		{
		}

		public static AcessoLinkServicoListValue Get(ProdutoEnum produto)
		{
			return DataPortal.Fetch<AcessoLinkServicoListValue>(new FilterCriteria(produto));
		}

		public static AcessoLinkServicoListValue Get(string initialValue, ProdutoEnum produto)
		{
			return DataPortal.Fetch<AcessoLinkServicoListValue>(new FilterCriteria(initialValue, produto));
		}
		#endregion

		#region Filter Criteria

		[Serializable()]
		private class FilterCriteria
		{
			public bool InitialValueEnabled;
			public string InitialValue = string.Empty;
			public string Produto = string.Empty;
			public FilterCriteria(string initialValue, ProdutoEnum produto)
			{
				this.InitialValue = initialValue;
				this.InitialValueEnabled = true;
				this.Produto = produto.ToString();
			}

			public FilterCriteria(ProdutoEnum produto)
			{
				this.Produto = produto.ToString();
			}
		}
		#endregion

	}
}
