using System;
using Acesso.Library.AcessosLinksServicos;
using Csla;
using Csla.Data;
using OtimizaCsla;
using OtimizaCoreSF;

namespace Acesso.Library.AcessosLinksServicos
{
    public class Enums
    {
        public static ProdutoEnum GetProdutoEnum(string produtoDescricao)
        {
            try
            {
                return (ProdutoEnum)Enum.Parse(typeof(ProdutoEnum), produtoDescricao, true);
            }
            catch
            {
                return ProdutoEnum.NI;
            }
        }
    }
}
