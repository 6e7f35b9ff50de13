// Stand-in for the maker's OtimizaCoreSF library (not served): the messages that the Try* calls
// return and the handler that turns an exception into one.
using System;
using Csla.Validation;

namespace OtimizaCoreSF
{
    public class Mensagem
    {
        private readonly string _texto;

        /// <summary>A success.</summary>
        public Mensagem() : this(string.Empty)
        {
        }

        /// <summary>A failure with its text.</summary>
        public Mensagem(string texto)
        {
            _texto = texto ?? string.Empty;
        }

        public bool Sucesso
        {
            get { return _texto.Length == 0; }
        }

        public override string ToString()
        {
            return _texto;
        }
    }

    public static class ExceptionHandlerBlock
    {
        public static void CatchGetBlock(Exception ex, ref Mensagem mensagem)
        {
            Catch(ex, "obter", ref mensagem);
        }

        public static void CatchNewBlock(Exception ex, ref Mensagem mensagem)
        {
            Catch(ex, "criar", ref mensagem);
        }

        public static void CatchDeleteBlock(Exception ex, ref Mensagem mensagem)
        {
            Catch(ex, "excluir", ref mensagem);
        }

        public static void CatchSaveBlock(Exception ex, ref Mensagem mensagem)
        {
            Catch(ex, "salvar", ref mensagem);
        }

        private static void Catch(Exception ex, string operacao, ref Mensagem mensagem)
        {
            // A database rule's message is written for the user and goes as it is.
            mensagem = new Mensagem(ex is DatabaseValidationException
                ? ex.Message
                : string.Format("Não foi possível {0} o registro: {1}", operacao, ex.Message));
        }
    }

    public static class MensagemErroSF
    {
        public const string RegistroNaoEncontrado = "O registro de {0} não foi encontrado.";
        public const string ObjetoNaoValido = "O objeto não é válido:\n{0}";
    }

    public static class MensagemDefeitoSF
    {
        public const string ArgumentoNulo = "Um argumento nulo foi recebido: {0}";
    }
}
