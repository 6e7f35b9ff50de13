/*
 * Numeric codes for products. Each value is set explicitly, so the order in which members are
 * declared does not change their numbers.
 */
namespace Acesso.Library.AcessosLinksServicos
{
    public enum ProdutoEnum
    {
        NI = 0,
        EcvVideoOnline = 2,
        ECV = 1,
        ITL = 3,
        ITLAntigo = 4,
        LIT = 5,
        PP = 6,
        RQA = 7,
        Storage = 8,
        StorageVideos = 9,
        QuamevexApp = 10,
        WsSivwin = 11,
        WsQuamevex = 12
    }
}
