/*
 * Checks AcessoLinkServico and its list classes against the database that SqlServerStandIn sets
 * up. Each test first saves links and services through the helpers brought in by the static using,
 * then saves, reads by product, link and active state, pages, edits and deletes them. xUnit makes
 * a new instance for every test, so the constructor's Use() call runs before each one. The tests
 * pick out their own rows by Id, so that services saved by other tests in the same tables do not
 * disturb them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acesso.Library.AcessosLinks;
using Acesso.Library.AcessosLinksServicos;
using OtimizaCoreSF;
using Xunit;
using static Acesso.Library.Tests.SqlServerStandIn;

namespace Acesso.Library.Tests
{
    public class AcessoLinkServicoTests
    {
        public AcessoLinkServicoTests()
        {
            Use();
        }

        [Fact]
        public void Service_IsSavedFoundByItsProductEditedAndDeleted()
        {
            AcessoLink link = SavedLink();
            AcessoLinkServico servico;
            Assert.True(AcessoLinkServico.TryNew(out servico).Sucesso);
            servico.AcessoLinkId = link.Id;
            servico.Servico = Unique("Servico");
            servico.Aplicacao = "Aplicacao";
            servico.Produto = ProdutoEnum.LIT;
            // TrySave takes the object by ref, so from here servico is the object the save hands
            // back, and its Id is the key that every later lookup uses.
            Assert.True(AcessoLinkServico.TrySave(ref servico).Sucesso);

            AcessoLinkServicoViewListInfo list;
            Assert.True(AcessoLinkServicoViewListInfo.TryGetByProduto(ProdutoEnum.LIT, out list).Sucesso);
            // FindBy picks this test's service out of every LIT service in the list.
            AcessoLinkServico lido = list.FindBy(servico.Id);
            Assert.Equal(ProdutoEnum.LIT, lido.Produto);
            Assert.Equal(link.Nome, lido.AcessoLinkNome);
            Assert.True(AcessoLinkServicoViewListInfo.TryGetByAcessoLinkIdProduto(ProdutoEnum.LIT, link.Id, out list).Sucesso);
            // Filtering by both product and link must leave exactly this service, and Single fails
            // on none or on more.
            Assert.Equal(servico.Id, list.Single().Id);

            Assert.True(AcessoLinkServico.TryGet(servico.Id, out lido).Sucesso);
            lido.Servico = Unique("Editado");
            Assert.True(AcessoLinkServico.TrySave(ref lido).Sucesso);
            // Get reads the row again, so the checks below see what was stored rather than the
            // edited object; the endpoint's domain and the active flag come from the joined link.
            lido = AcessoLinkServico.Get(servico.Id);
            Assert.StartsWith("Editado", lido.Servico);
            Assert.Equal("Aplicacao", lido.Aplicacao);
            Assert.Equal(link.Dominio, lido.ServiceEndPoint.Dominio);
            Assert.True(lido.AcessoLinkAtivo);

            AcessoLinkServico outro = AcessoLinkServico.New();
            outro.AcessoLinkId = link.Id;
            outro.Servico = "Outro";
            outro.Aplicacao = "Aplicacao";
            outro.Produto = ProdutoEnum.LIT;
            // A second service of the same product on the same link is refused, and the whole
            // message text is compared, so rewording it breaks this test.
            Assert.Equal("O Produto 'LIT' já está configurado para usar o link de acesso ao webservice escolhido.",
                AcessoLinkServico.TrySave(ref outro).ToString());

            // Delete gives the number of rows removed. TryDelete on the already deleted Id still
            // reports success, and only TryGet reports the missing row, naming the type.
            Assert.Equal(1, AcessoLinkServico.Delete(servico.Id));
            Assert.True(AcessoLinkServico.TryDelete(servico.Id).Sucesso);
            Assert.Equal(string.Format(MensagemErroSF.RegistroNaoEncontrado, "AcessoLinkServico"),
                AcessoLinkServico.TryGet(servico.Id, out lido).ToString());
        }

        [Fact]
        public void ListValue_GivesTheProductsServicesWithTheirLinksName()
        {
            AcessoLink link = SavedLink();
            AcessoLinkServico servico = SavedService(link.Id, ProdutoEnum.RQA);
            SavedService(link.Id, ProdutoEnum.Storage);

            AcessoLinkServicoListValue values = AcessoLinkServicoListValue.Get(ProdutoEnum.RQA);
            // Single on the link's name shows that the Storage service on the same link is left
            // out of the RQA values.
            Assert.Single(values, pair => pair.Value == link.Nome);
            Assert.Contains(values, pair => pair.Key == servico.Id);

            // With a leading text, the first pair is that text with Guid.Empty as its key, ahead
            // of the services.
            values = AcessoLinkServicoListValue.Get("Todos", ProdutoEnum.RQA);
            Assert.Equal(Guid.Empty, values[0].Key);
            Assert.Equal("Todos", values[0].Value);
            Assert.Contains(values, pair => pair.Key == servico.Id);
        }

        [Fact]
        public void ViewListInfo_QueriesTheServicesOfActiveLinks()
        {
            AcessoLink link = SavedLink();
            AcessoLink inativo = SavedLink(false);
            AcessoLinkServico itl = SavedService(link.Id, ProdutoEnum.ITL);
            AcessoLinkServico pp = SavedService(link.Id, ProdutoEnum.PP);
            AcessoLinkServico inativoItl = SavedService(inativo.Id, ProdutoEnum.ITL);
            // The filter is a raw condition on AcessoLinkId, reused for the count, the Id lookup
            // and both pages; appending AND Produto narrows it to one row.
            string filter = string.Format("AcessoLinkId = '{0}'", link.Id);

            AcessoLinkServicoViewListInfo list;
            Assert.True(AcessoLinkServicoViewListInfo.TryGetByAcessoLinkId(link.Id, out list).Sucesso);
            // The expected order is the two Ids sorted by their Servico, so the list must come
            // back ordered by Servico.
            Assert.Equal(new[] { itl.Id, pp.Id }.OrderBy(id => list.FindBy(id).Servico), list.Select(s => s.Id));
            Assert.True(AcessoLinkServicoViewListInfo.TryGetByAcessoLinkId(inativo.Id, out list).Sucesso);
            Assert.Empty(list);
            Assert.Equal(2, AcessoLinkServicoViewListInfo.GetCount(filter));
            Assert.Equal(pp.Id, AcessoLinkServicoViewListInfo.GetId(filter + " AND Produto = 'PP'"));
            Assert.Equal(itl.Servico, AcessoLinkServicoViewListInfo.GetById(itl.Id).Single().Servico);
            // The two numbers are the first and last row, both included: rows 1 to 2 give both
            // services, and rows 2 to 2 give one.
            Assert.Equal(2, AcessoLinkServicoViewListInfo.Get(filter, "Servico DESC", 1, 2).GetSortedList().Count);
            Assert.Single(AcessoLinkServicoViewListInfo.Get(filter, string.Empty, 2, 2));

            // Only services of active links count here, so the ITL service on the inactive link is
            // missing even though it has the same product.
            Assert.True(AcessoLinkServicoViewListInfo.TryGetByAtivoProduto(ProdutoEnum.ITL, out list).Sucesso);
            Assert.Contains(list, s => s.Id == itl.Id);
            Assert.DoesNotContain(list, s => s.Id == inativoItl.Id);
            Assert.True(AcessoLinkServicoViewListInfo.TryGetAtivo(out list).Sucesso);
            Assert.Contains(list, s => s.Id == pp.Id);
            Assert.DoesNotContain(list, s => s.Id == inativoItl.Id);
        }

        [Fact]
        public void TryGetByLink_PutsTheChosenLinkFirstOrPicksTheFirstService()
        {
            const ProdutoEnum produto = ProdutoEnum.WsQuamevex;
            AcessoLink a = SavedLink(), b = SavedLink(), semServico = SavedLink(), inativo = SavedLink(false);
            var servicos = new[] { SavedService(a.Id, produto), SavedService(b.Id, produto), SavedService(inativo.Id, produto) };
            try
            {
                Guid acessoLinkId = b.Id;
                List<AcessoLinkServico> list;
                bool alterado;
                Assert.True(AcessoLinkServicoViewListInfo.TryGet(ref acessoLinkId, produto, out list, out alterado).Sucesso);
                Assert.False(alterado);
                Assert.Equal(b.Id, acessoLinkId);
                // The chosen link b comes first, then a, and the inactive link's service is left
                // out; alterado stays false because b has a service.
                Assert.Equal(new[] { b.Id, a.Id }, list.Select(s => s.AcessoLinkId));

                acessoLinkId = semServico.Id;
                Assert.True(AcessoLinkServicoViewListInfo.TryGet(ref acessoLinkId, produto, out list, out alterado).Sucesso);
                // semServico has no service of this product, so alterado is true and acessoLinkId
                // is replaced by the link of the first listed service; the list still holds the
                // two services of active links.
                Assert.True(alterado);
                Assert.Equal(list[0].AcessoLinkId, acessoLinkId);
                Assert.Equal(2, list.Count);
            }
            finally
            {
                // The services are deleted even when an assertion fails, because the count of 2
                // above holds only while no other service of this product sits on an active link.
                foreach (AcessoLinkServico servico in servicos)
                    AcessoLinkServico.Delete(servico.Id);
            }
        }
    }
}
