/*
 * Declares UPnP network access: discovering URLs for search targets within a timeout, and sending
 * HTTP requests that return a status code and body bytes.
 */
namespace VelneVel.Origin;

public interface IUpnpNetwork
{
    Task<IReadOnlyList<Uri>> DiscoverAsync(
        IReadOnlyList<string> searchTargets,
        TimeSpan timeout,
        CancellationToken cancellationToken);

    Task<(int statusCode, byte[] body)> RequestAsync(
        Uri url,
        HttpMethod method,
        IReadOnlyDictionary<string, string> headers,
        byte[]? body,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}
