/*
 * Checks behavior that needs no saved rows. This covers the connection string read from and
 * written to the app settings, the permissions each role gives, the product name lookup, the
 * validation rules of new links and services, and the messages TrySave gives for an invalid object
 * or null. The assembly attribute applies to every test class in the assembly, the database tests
 * included. Each test here that changes the connection setting or the current user puts it back in
 * a finally block.
 */
using System.Configuration;
using System.Security.Principal;
using Acesso.Library;
using Acesso.Library.AcessosLinks;
using Acesso.Library.AcessosLinksServicos;
using Csla;
using OtimizaCoreSF;
using Xunit;

// The connection setting and the current principal are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Acesso.Library.Tests
{
    public class RulesTests
    {
        [Fact]
        public void AcessoConnection_ReadsTheAppSettingAndWritesAnOverrideBack()
        {
            // The current value is kept and restored in finally, since every other test reads the
            // same setting.
            string original = Database.AcessoConnection;
            try
            {
                // With the override emptied, the getter falls back to the AcessoConnectionString
                // app setting.
                Database.AcessoConnection = string.Empty;
                ConfigurationManager.AppSettings["AcessoConnectionString"] = "Data Source=app-settings";
                Assert.Equal("Data Source=app-settings", Database.AcessoConnection);

                // A non-empty value set here is also written into that app setting, and the getter
                // then returns it.
                Database.AcessoConnection = "Data Source=override";
                Assert.Equal("Data Source=override", ConfigurationManager.AppSettings["AcessoConnectionString"]);
                Assert.Equal("Data Source=override", Database.AcessoConnection);
            }
            finally
            {
                Database.AcessoConnection = original;
            }
        }

        [Fact]
        public void ServicePermissions_FollowTheRolesOfTheCurrentUser()
        {
            try
            {
                // With no user, no right is given.
                ApplicationContext.User = null;
                Assert.False(AcessoLinkServico.CanGetObject());
                Assert.False(AcessoLinkServico.RQACanGetObject());

                // Plain rights follow the Acesso roles and RQA rights follow the RQAAcesso roles,
                // and neither set implies the other: AcessoGet gives CanGetObject but not
                // RQACanGetObject.
                ApplicationContext.User = new GenericPrincipal(new GenericIdentity("usuario"),
                    new[] { "AcessoGet", "AcessoUpdate", "RQAAcessoAdd", "RQAAcessoDelete" });
                Assert.True(AcessoLinkServico.CanGetObject());
                Assert.False(AcessoLinkServico.CanAddObject());
                Assert.True(AcessoLinkServico.CanUpdateObject());
                Assert.False(AcessoLinkServico.CanDeleteObject());
                Assert.False(AcessoLinkServico.RQACanGetObject());
                Assert.True(AcessoLinkServico.RQACanAddObject());
                Assert.False(AcessoLinkServico.RQACanUpdateObject());
                Assert.True(AcessoLinkServico.RQACanDeleteObject());
            }
            finally
            {
                // The user is cleared even on failure, because ApplicationContext.User is shared
                // by the tests.
                ApplicationContext.User = null;
            }
        }

        [Fact]
        public void GetProdutoEnum_IgnoresCaseAndGivesNIForAnUnknownName()
        {
            // The lookup ignores case, and both an unknown name and null give NI instead of
            // throwing.
            Assert.Equal(ProdutoEnum.LIT, Enums.GetProdutoEnum("lit"));
            Assert.Equal(ProdutoEnum.EcvVideoOnline, Enums.GetProdutoEnum("ECVVIDEOONLINE"));
            Assert.Equal(ProdutoEnum.NI, Enums.GetProdutoEnum("Desconhecido"));
            Assert.Equal(ProdutoEnum.NI, Enums.GetProdutoEnum(null));
        }

        [Fact]
        public void NewLink_BreaksTheRequiredAndMaximumLengthRules()
        {
            AcessoLink link;
            Assert.True(AcessoLink.TryNew(out link).Sucesso);
            Assert.True(link.IsNew);
            Assert.False(link.IsValid);
            string broken = link.BrokenRulesCollection.ToString();
            Assert.Contains("Nome", broken);
            Assert.Contains("Protocolo", broken);
            Assert.Contains("Dominio", broken);
            // Regiao is not among the required fields.
            Assert.DoesNotContain("Regiao", broken);

            // 50 characters are accepted for Nome and 51 are refused below, so 50 is its limit;
            // the domain is read back without its surrounding spaces.
            link.Nome = new string('n', 50);
            link.Protocolo = "https";
            link.Dominio = " dominio.com.br ";
            Assert.True(link.IsValid);
            Assert.Equal("dominio.com.br", link.Dominio);

            // "https:" breaks a Protocolo rule that "https" and "http" pass.
            link.Protocolo = "https:";
            Assert.False(link.IsValid);
            Assert.Contains("Protocolo", link.BrokenRulesCollection.ToString());
            link.Protocolo = "http";
            link.Nome = new string('n', 51);
            // A count of 1 shows that once Protocolo is fixed, only the Nome length rule is
            // broken.
            Assert.Equal(1, link.BrokenRulesCollection.Count);
            Assert.Contains("Nome", link.BrokenRulesCollection.ToString());
        }

        [Fact]
        public void NewService_BreaksTheRequiredAndMaximumLengthRules()
        {
            AcessoLinkServico servico;
            Assert.True(AcessoLinkServico.TryNew(out servico).Sucesso);
            string broken = servico.BrokenRulesCollection.ToString();
            Assert.Contains("Servico", broken);
            Assert.Contains("Aplicacao", broken);
            // A new service breaks the required rules on Servico and Aplicacao but none on
            // ProdutoString.
            Assert.DoesNotContain("ProdutoString", broken);

            // 255 characters pass for Servico and 256 fail for Aplicacao; ProdutoString reads back
            // as the name of the Produto value.
            servico.Servico = new string('s', 255);
            servico.Aplicacao = "aplicacao";
            servico.Produto = ProdutoEnum.LIT;
            Assert.True(servico.IsValid);
            Assert.Equal("LIT", servico.ProdutoString);

            servico.Aplicacao = new string('a', 256);
            Assert.False(servico.IsValid);
            Assert.Contains("Aplicacao", servico.BrokenRulesCollection.ToString());
        }

        [Fact]
        public void TrySave_RefusesAnInvalidObjectAndNull()
        {
            AcessoLink link = AcessoLink.New();
            Mensagem mensagem = AcessoLink.TrySave(ref link);
            Assert.False(mensagem.Sucesso);
            // An invalid object gives ObjetoNaoValido filled with its broken rules and is left
            // new.
            Assert.Equal(string.Format(MensagemErroSF.ObjetoNaoValido, link.BrokenRulesCollection), mensagem.ToString());
            Assert.True(link.IsNew);

            AcessoLinkServico servico = AcessoLinkServico.New();
            mensagem = AcessoLinkServico.TrySave(ref servico);
            Assert.Equal(string.Format(MensagemErroSF.ObjetoNaoValido, servico.BrokenRulesCollection), mensagem.ToString());

            link = null;
            mensagem = AcessoLink.TrySave(ref link);
            Assert.False(mensagem.Sucesso);
            // For null, only the start of the message is compared, against ArgumentoNulo filled
            // with an empty argument name.
            Assert.StartsWith(string.Format(MensagemDefeitoSF.ArgumentoNulo, string.Empty), mensagem.ToString());
            servico = null;
            Assert.False(AcessoLinkServico.TrySave(ref servico).Sucesso);
        }
    }
}
