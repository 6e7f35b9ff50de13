using Acesso.Library.AcessosLinks;
using OtimizaCoreSF;
using Xunit;
using static Acesso.Library.Tests.SqlServerStandIn;

namespace Acesso.Library.Tests
{
    public class AcessoLinkTests
    {
        public AcessoLinkTests()
        {
            Use();
        }

        [Fact]
        public void NewLink_IsInsertedReadAndDeleted()
        {
            AcessoLink link = NewLink();
            Assert.True(AcessoLink.TrySave(ref link).Sucesso);
            Assert.False(link.IsNew);
            Assert.False(link.IsDirty);

            AcessoLink lido;
            Assert.True(AcessoLink.TryGet(link.Id, out lido).Sucesso);
            Assert.True(lido.HasData);
            Assert.Equal(link.Id, lido.Id);
            Assert.Equal(link.Nome, lido.Nome);
            Assert.Equal(link.Dominio, lido.Dominio);
            Assert.True(lido.Ativo);
            Assert.Equal("https", lido.ServiceEndPoint.Protocolo);
            Assert.Equal("sa-east-1", lido.ServiceEndPoint.Regiao);
            Assert.Equal(link.Dominio, lido.ServiceEndPoint.Dominio);

            Assert.True(AcessoLink.TryDelete(link.Id).Sucesso);
            Mensagem mensagem = AcessoLink.TryGet(link.Id, out lido);
            Assert.Equal(string.Format(MensagemErroSF.RegistroNaoEncontrado, "AcessoLink"), mensagem.ToString());
            Assert.True(AcessoLink.TryGet(link.Id, out lido, false).Sucesso);
            Assert.False(lido.HasData);
        }

        [Fact]
        public void DuplicateNome_GivesTheDatabaseRuleMessage()
        {
            AcessoLink link = NewLink();
            Assert.True(AcessoLink.TrySave(ref link).Sucesso);
            AcessoLink outro = NewLink();
            outro.Nome = link.Nome.ToUpperInvariant();
            Mensagem mensagem = AcessoLink.TrySave(ref outro);
            Assert.Equal(string.Format("O AcessoLink '{0}' já existe no sistema.", outro.Nome), mensagem.ToString());
            Assert.True(outro.IsNew);
        }
    }
}
