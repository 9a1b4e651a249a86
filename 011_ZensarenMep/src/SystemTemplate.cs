namespace Zensaren.Mep;

/// <summary>
/// What a system of a service carries: the service, its source, its default endpoint and
/// the selectable <see cref="Endpoints"/>.
/// </summary>
public sealed record SystemTemplate(string Service, string Source, string Endpoint, string[] Endpoints);
