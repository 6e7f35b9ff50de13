// A caller of Acesso.Library: saves two links and a service of one product on each, lists the
// product's services, picks a link and tries to save a link without a name.
using System;
using System.Collections.Generic;
using Acesso.Library.AcessosLinks;
using Acesso.Library.AcessosLinksServicos;
using OtimizaCoreSF;

public static class Program
{
    public static void Main()
    {
        // Six hex characters from a new GUID give each run its own link names and domains, so
        // earlier runs' rows are not repeated.
        string sufixo = Guid.NewGuid().ToString("N").Substring(0, 6);
        AcessoLink principal = SaveLink("Principal " + sufixo, "principal-" + sufixo + ".exemplo.com.br");
        AcessoLink reserva = SaveLink("Reserva " + sufixo, "reserva-" + sufixo + ".exemplo.com.br");
        // The services take the links' Ids even when a save above printed a failure, because
        // SaveLink returns the link either way.
        SaveService(principal, ProdutoEnum.LIT);
        SaveService(reserva, ProdutoEnum.LIT);

        AcessoLinkServicoViewListInfo servicos;
        // Print returns Sucesso, so the services are listed only when the fetch succeeded.
        if (Print("Serviços do produto LIT", AcessoLinkServicoViewListInfo.TryGetByProduto(ProdutoEnum.LIT, out servicos)))
            foreach (AcessoLinkServico servico in servicos)
                Console.WriteLine("  {0} em {1}://{2}", servico.Servico, servico.AcessoLinkProtocolo, servico.AcessoLinkDominio);

        // The Id is copied into a local because TryGet takes it by ref and can write a different
        // Id back into it.
        Guid acessoLinkId = reserva.Id;
        List<AcessoLinkServico> lista;
        bool alterado;
        if (Print("Escolha do link " + reserva.Nome, AcessoLinkServicoViewListInfo.TryGet(ref acessoLinkId, ProdutoEnum.LIT, out lista, out alterado)))
            Console.WriteLine("  primeiro: {0} (link alterado: {1})", lista[0].AcessoLinkNome, alterado);

        AcessoLink semNome = AcessoLink.New();
        semNome.Protocolo = "https";
        semNome.Dominio = "sem-nome.exemplo.com.br";
        Print("Link sem Nome", AcessoLink.TrySave(ref semNome));
    }

    /// <summary>
    /// Fills every field a link gets in this program and saves it; TrySave's ref argument can hand
    /// back another instance, and that instance is returned whether or not the save succeeded.
    /// </summary>
    private static AcessoLink SaveLink(string nome, string dominio)
    {
        AcessoLink link = AcessoLink.New();
        link.Nome = nome;
        link.Protocolo = "https";
        link.Regiao = "sa-east-1";
        link.Dominio = dominio;
        link.Ativo = true;
        Print("Link " + nome, AcessoLink.TrySave(ref link));
        return link;
    }

    /// <summary>
    /// Names follow the enum member: ProdutoEnum.LIT gives ServicoLIT.svc and AplicacaoLIT; the
    /// outcome is only printed.
    /// </summary>
    private static void SaveService(AcessoLink link, ProdutoEnum produto)
    {
        AcessoLinkServico servico = AcessoLinkServico.New();
        servico.AcessoLinkId = link.Id;
        servico.Servico = "Servico" + produto + ".svc";
        servico.Aplicacao = "Aplicacao" + produto;
        servico.Produto = produto;
        Print(string.Format("Serviço {0} em {1}", produto, link.Nome), AcessoLinkServico.TrySave(ref servico));
    }

    /// <summary>
    /// Prints ok on success, otherwise the message text, and returns Sucesso so callers can skip
    /// later steps.
    /// </summary>
    private static bool Print(string passo, Mensagem mensagem)
    {
        Console.WriteLine("{0}: {1}", passo, mensagem.Sucesso ? "ok" : mensagem.ToString());
        return mensagem.Sucesso;
    }
}
