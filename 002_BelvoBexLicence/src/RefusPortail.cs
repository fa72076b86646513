using System.Net;
using System.Text.Json;

namespace BelvoBex.Licence;

/// <summary>The portal refused a request, squarely rather than as a network error.</summary>
public sealed class RefusPortail(HttpStatusCode statut, string code, string message)
    : Exception(message)
{
    public HttpStatusCode Statut { get; } = statut;
    public string Code { get; } = code;
    /// <summary>
    /// Statut and Code are always set; AutreMachine stays null unless given at creation.
    /// </summary>
    public string? AutreMachine { get; init; }
}
