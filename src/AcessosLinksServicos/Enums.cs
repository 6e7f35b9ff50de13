/*
 * Parses product text into ProdutoEnum, ignoring case; null, empty or unparsable text falls back
 * to ProdutoEnum.NI.
 */
using System;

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
