using System;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;

namespace Belritra;

/// <summary>
/// Connection failures as the six causes a person should see. Everything else — wrong key, no speech detected,
/// bad response, no space, not permitted — is Other and carries the service's own sentence, because that sentence
/// is the whole point.
/// </summary>
public sealed class NetError : Exception
{
    /// <summary>
    /// From never produces Cancelled.
    /// </summary>
    public enum Kind { TimedOut, NotConnected, ConnectionLost, CannotConnect, CannotFindHost, SecureConnectionFailed, Cancelled, Other }
    public Kind Code { get; }
    public NetError(Kind code, string detail, Exception inner = null) : base(detail, inner) => Code = code;
    public override string ToString() => $"NetError.{Code}: {Message}";
    /// <summary>A retry, a fallback to another service. The rest are answers to keep.</summary>
    public bool IsBlip => Code is Kind.NotConnected or Kind.ConnectionLost
                              or Kind.CannotConnect or Kind.CannotFindHost or Kind.SecureConnectionFailed;

    /// <summary>Null for anything that wasn't network at all — those keep their own voice.</summary>
    public static NetError From(Exception e)
    {
        switch (e)
        {
        // An already classified error passes through, so classifying twice keeps its Kind.
        case NetError ne: return ne;
        case TimeoutException:                                              return new(Kind.TimedOut, e.Message, e);
        // Must come before the plain TaskCanceledException arm: HttpClient's own timeout arrives
        // as a cancel wrapping a TimeoutException.
        case TaskCanceledException { InnerException: TimeoutException }:    return new(Kind.TimedOut, e.Message, e);
        case TaskCanceledException:                                         return null;     // the user's own cancel
        // After the TaskCanceledException arms, since that type derives from this one.
        case OperationCanceledException:                                    return null;
        // The inner-exception patterns must precede the bare HttpRequestException arm, which would
        // otherwise catch them all.
        case HttpRequestException { InnerException: AuthenticationException }:
                                                                            return new(Kind.SecureConnectionFailed, e.Message, e);
        case HttpRequestException { InnerException: SocketException s }:    return FromSocket(s, e);
        case HttpRequestException { InnerException: IOException io }:       return From(io) ?? new(Kind.ConnectionLost, e.Message, e);
        case HttpRequestException h: return h.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError => new(Kind.CannotFindHost, e.Message, e),
            HttpRequestError.ConnectionError     => new(Kind.CannotConnect, e.Message, e),
            HttpRequestError.SecureConnectionError => new(Kind.SecureConnectionFailed, e.Message, e),
            HttpRequestError.ResponseEnded       => new(Kind.ConnectionLost, e.Message, e),
            _ => new(Kind.Other, e.Message, e),
        };
        case IOException io: return io.InnerException is SocketException se ? FromSocket(se, e) : new(Kind.ConnectionLost, e.Message, e);
        case SocketException s: return FromSocket(s, e);
        default: return null;
        }
    }

    /// <summary>
    /// The outer exception is kept as message and inner, so the wrapper's text survives.
    /// </summary>
    private static NetError FromSocket(SocketException s, Exception e) => s.SocketErrorCode switch
    {
        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
            => new(Kind.CannotFindHost, e.Message, e),
        SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable
            => new(Kind.NotConnected, e.Message, e),
        SocketError.ConnectionRefused => new(Kind.CannotConnect, e.Message, e),
        SocketError.TimedOut          => new(Kind.TimedOut, e.Message, e),
        _                             => new(Kind.ConnectionLost, e.Message, e),
    };
}
