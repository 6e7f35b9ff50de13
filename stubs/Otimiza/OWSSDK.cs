// Stand-in for the maker's OWSSDK (not served): a link's web-service end point.
namespace OWSSDK
{
    public class ServiceEndPoint
    {
        public ServiceEndPoint(string protocolo, string regiao, string dominio)
        {
            Protocolo = protocolo;
            Regiao = regiao;
            Dominio = dominio;
        }

        public string Protocolo { get; }

        public string Regiao { get; }

        public string Dominio { get; }
    }
}
