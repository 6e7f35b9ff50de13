/*
 * Checks how AcessoLink is saved, read, edited and deleted, the database rules on duplicate names
 * and on a region with a domain, and the list classes that filter, sort, page and count links.
 * Each test calls Use() first through its constructor and builds its rows with the
 * SqlServerStandIn helpers. Many assertions compare whole message texts, so those texts are part
 * of what is tested.
 */
using System;
using System.Linq;
using Acesso.Library.AcessosLinks;
using Acesso.Library.AcessosLinksServicos;
using CoreLibrary;
using OtimizaCoreSF;
using OtimizaCsla;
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
            AcessoLink link;
            Assert.True(AcessoLink.TryNew(out link).Sucesso);
            link.Nome = Unique("Link");
            link.Protocolo = "https";
            link.Regiao = "sa-east-1";
            link.Dominio = Unique("dominio");
            link.Ativo = true;
            Assert.True(AcessoLink.TrySave(ref link).Sucesso);
            // A successful save leaves the object neither new nor dirty, so the next TrySave on it
            // updates the row instead of inserting one.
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
            // Once the row is gone, TryGet fails with RegistroNaoEncontrado filled with the type
            // name. With false as the third argument it succeeds instead and returns an object
            // whose HasData is false.
            Mensagem mensagem = AcessoLink.TryGet(link.Id, out lido);
            Assert.Equal(string.Format(MensagemErroSF.RegistroNaoEncontrado, "AcessoLink"), mensagem.ToString());
            Assert.True(AcessoLink.TryGet(link.Id, out lido, false).Sucesso);
            Assert.False(lido.HasData);
        }

        [Fact]
        public void DuplicateNomeOrRegiaoAndDominio_GiveTheDatabaseRuleMessages()
        {
            AcessoLink link = SavedLink();
            AcessoLink outro = NewLink();
            // Only the case of the name differs and the save is still refused, so the duplicate
            // check on Nome ignores case; the failed save leaves outro new.
            outro.Nome = link.Nome.ToUpperInvariant();
            Mensagem mensagem = AcessoLink.TrySave(ref outro);
            Assert.Equal(string.Format("O AcessoLink '{0}' já existe no sistema.", outro.Nome), mensagem.ToString());
            Assert.True(outro.IsNew);

            outro = NewLink();
            outro.Dominio = link.Dominio;
            mensagem = AcessoLink.TrySave(ref outro);
            // A shared domain is refused as a region and domain pair, and the expected text names
            // region sa-east-1 with that domain.
            Assert.Equal(string.Format("O AcessoLink da região 'sa-east-1' e domínio '{0}' já existe no sistema.", link.Dominio), mensagem.ToString());
        }

        [Fact]
        public void FetchedLink_IsEditedAndSavedAgain()
        {
            AcessoLink link = AcessoLink.Get(SavedLink().Id);
            link.Dominio = Unique("editado");
            link.Ativo = false;
            Assert.True(link.IsDirty);
            Assert.True(AcessoLink.TrySave(ref link).Sucesso);
            Assert.False(link.IsDirty);

            AcessoLink lido = AcessoLink.Get(link.Id);
            Assert.Equal(link.Dominio, lido.Dominio);
            Assert.False(lido.Ativo);
        }

        [Fact]
        public void Delete_CountsTheRowsAndIsRefusedWhileAServiceUsesTheLink()
        {
            Guid id = SavedLink().Id;
            // Delete gives the number of rows removed, so a second call on the same Id gives 0
            // rather than failing.
            Assert.Equal(1, AcessoLink.Delete(id));
            Assert.Equal(0, AcessoLink.Delete(id));

            AcessoLink usado = SavedLink();
            SavedService(usado.Id, ProdutoEnum.ECV);
            // While a service points at the link, TryDelete fails with this message and the link's
            // row stays.
            Assert.Equal("O AcessoLink não pode ser excluido pois existe registro de AcessoLinkServico vinculado a ele.",
                AcessoLink.TryDelete(usado.Id).ToString());
            Assert.True(AcessoLink.Get(usado.Id).HasData);

            AcessoLink link = AcessoLink.Get(SavedLink().Id);
            // Delete only marks the object. Save removes the row and hands back a new object that
            // still carries the old Id, which is why link.Id can be looked up afterwards.
            link.Delete();
            link = link.Save();
            Assert.True(link.IsNew);
            Assert.False(AcessoLink.Get(link.Id).HasData);
        }

        [Fact]
        public void Save_RunsWithinTheCallersOpenConnection()
        {
            using (var cn = new OtmSqlConnection(Database.AcessoConnection))
            {
                cn.Open();
                AcessoLink link = NewLink();
                // With ExistingConnection set, both the insert and the later update run on the
                // open cn, and Get afterwards finds the edited domain.
                link.ExistingConnection = cn;
                Assert.True(AcessoLink.TrySave(ref link).Sucesso);
                link.Dominio = Unique("editado");
                Assert.True(AcessoLink.TrySave(ref link).Sucesso);
                Assert.Equal(link.Dominio, AcessoLink.Get(link.Id).Dominio);
            }
        }

        [Fact]
        public void ViewListInfo_FiltersSortsPagesAndCounts()
        {
            string prefixo = Unique("Lista");
            AcessoLink[] links = Enumerable.Range(1, 4).Select(i =>
            {
                // Link 2 gets false, and the end of the test expects it to be missing from the
                // active list.
                AcessoLink link = NewLink(i != 2);
                link.Nome = prefixo + i;
                AcessoLink.TrySave(ref link);
                return link;
            }).ToArray();
            string filter = FilterParser.Format("Nome LIKE '{0}%'", prefixo);

            AcessoLinkViewListInfo list;
            // The numbers are the first and last row, counted from 1. Sorted by Nome descending,
            // the four names run 4, 3, 2, 1, so rows 2 to 3 are prefix 3 and prefix 2.
            Assert.True(AcessoLinkViewListInfo.TryGet(filter, "Nome DESC", 2, 3, out list).Sucesso);
            Assert.Equal(new[] { prefixo + 3, prefixo + 2 }, list.Select(l => l.Nome));
            // TotalRowCount counts every row the filter matches, not just the page, so it stays 4
            // for rows 3 to 6 too.
            Assert.Equal(4, list.TotalRowCount);
            Assert.Equal(4, AcessoLinkViewListInfo.Get(filter, "Nome", 3, 6).TotalRowCount);
            // Rows 2 to 4 give 3 rows, and an empty sort is allowed.
            Assert.Equal(3, AcessoLinkViewListInfo.Get(filter, string.Empty, 2, 4).Count);
            Assert.Equal(new[] { prefixo + 1 }, AcessoLinkViewListInfo.Get(filter, "Nome", 1, 1).Select(l => l.Nome));
            Assert.Equal(4, AcessoLinkViewListInfo.Get(filter).GetSortedList().Count);
            Assert.False(list[0].IsNew || list[0].IsDirty);

            int count;
            Assert.True(AcessoLinkViewListInfo.TryGetCount(filter, out count).Sucesso);
            Assert.Equal(4, count);
            Assert.Equal(links[3].Id, AcessoLinkViewListInfo.GetId(FilterParser.Format("Nome = '{0}'", prefixo + 4)));
            // A filter that matches nothing gives Guid.Empty instead of throwing.
            Assert.Equal(Guid.Empty, AcessoLinkViewListInfo.GetId("Nome = 'nenhum'"));
            Assert.True(AcessoLinkViewListInfo.TryGetById(links[0].Id, out list).Sucesso);
            Assert.Equal(links[0].Nome, list.FindBy(links[0].Id).Nome);
            // FindBy throws ArgumentException for an Id that is not in the list.
            Assert.Throws<ArgumentException>(() => list.FindBy(Guid.NewGuid()));

            Assert.True(AcessoLinkViewListInfo.TryGetAtivo(out list).Sucesso);
            Assert.Contains(list, l => l.Id == links[0].Id);
            Assert.DoesNotContain(list, l => l.Id == links[1].Id);
            // A filter on a column that does not exist makes TryGet report failure instead of
            // throwing.
            Assert.False(AcessoLinkViewListInfo.TryGet("Coluna = 1", out list).Sucesso);
        }

        [Fact]
        public void ListValue_GivesEveryLinkByName_AfterAnInitialValue()
        {
            AcessoLink link = SavedLink();
            AcessoLinkListValue values = AcessoLinkListValue.Get();
            Assert.Contains(values, pair => pair.Key == link.Id && pair.Value == link.Nome);
            Assert.DoesNotContain(values, pair => pair.Key == Guid.Empty);

            values = AcessoLinkListValue.Get("Selecione");
            Assert.Equal(Guid.Empty, values[0].Key);
            Assert.Equal("Selecione", values[0].Value);
            // The leading text adds exactly one pair, with Guid.Empty as its key, ahead of the
            // same links.
            Assert.Equal(AcessoLinkListValue.Get().Count + 1, values.Count);
        }
    }
}
