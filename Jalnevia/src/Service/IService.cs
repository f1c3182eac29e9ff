using System.Net;

namespace Jalnevia.Service {
    /// <summary>
    /// A service that ServiceHelper.Entry starts and stops.
    /// </summary>
    public interface IService {
        void Start(ServiceContext serviceContext);
        void Stop(ServiceContext serviceContext);
    }

    /// <summary>
    /// A service that answers the requests to the service host's HTTP port itself.
    /// </summary>
    public interface IHttpService {
        HttpStatusCode HttpProcess(HttpServerContext httpContext);
    }
}
