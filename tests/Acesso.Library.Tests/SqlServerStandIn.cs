/*
 * Test helpers that start one in-process TDS server loaded with the Acesso.sql schema, point
 * Database.AcessoConnection at it, and create AcessoLink and AcessoLinkServico rows with unique
 * texts. The server starts lazily on the first Use call, and all later tests share it. The saving
 * helpers fail the calling test when TrySave reports no success. SavedService needs the id of a
 * link that is already saved, such as one from SavedLink.
 */
using System;
using System.IO;
using Acesso.Library.AcessosLinks;
using Acesso.Library.AcessosLinksServicos;
using OtimizaCoreSF;
using SqlServer;
using Xunit;

namespace Acesso.Library.Tests
{
    /// <summary>Starts the SQL Server stand-in once, with the library's schema, and points the library at it.</summary>
    public static class SqlServerStandIn
    {
        /// <summary>
        /// Lazy runs the server start at most once per process, even when tests call Use at the
        /// same time.
        /// </summary>
        private static readonly Lazy<string> ConnectionString = new Lazy<string>(() =>
        {
            var server = new TdsServer(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Acesso.sql")));
            // The value returned by Start(0) becomes the port in the Data Source.
            return string.Format("Data Source=127.0.0.1,{0};Initial Catalog=Acesso;User ID=acesso;Password=acesso", server.Start(0));
        });

        public static void Use()
        {
            Database.AcessoConnection = ConnectionString.Value;
        }

        /// <summary>A text no other test uses, so that tests do not see each other's rows.</summary>
        public static string Unique(string prefix)
        {
            // Appends 12 hex digits of a new GUID, as in "Link 3f2a9c0b1d4e".
            return prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public static AcessoLink NewLink(bool ativo = true)
        {
            AcessoLink link = AcessoLink.New();
            link.Nome = Unique("Link");
            link.Protocolo = "https";
            link.Regiao = "sa-east-1";
            link.Dominio = Unique("dominio");
            link.Ativo = ativo;
            return link;
        }

        public static AcessoLink SavedLink(bool ativo = true)
        {
            AcessoLink link = NewLink(ativo);
            // TrySave takes the link by ref, so this returns whatever the save leaves in the
            // variable.
            Mensagem mensagem = AcessoLink.TrySave(ref link);
            Assert.True(mensagem.Sucesso, mensagem.ToString());
            return link;
        }

        public static AcessoLinkServico SavedService(Guid acessoLinkId, ProdutoEnum produto)
        {
            AcessoLinkServico servico = AcessoLinkServico.New();
            servico.AcessoLinkId = acessoLinkId;
            servico.Servico = Unique("Servico");
            servico.Aplicacao = "Aplicacao";
            servico.Produto = produto;
            Mensagem mensagem = AcessoLinkServico.TrySave(ref servico);
            Assert.True(mensagem.Sucesso, mensagem.ToString());
            return servico;
        }
    }
}
