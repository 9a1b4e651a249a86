using Zensaren.Model;

namespace Zensaren.Package.Remote
{
    //------------- RemoteEntry ---------------
    /// <summary>
    /// A configured distant mirror: its name, its kind, its URL and its project.
    /// </summary>
    public sealed record RemoteEntry(string Name, string Kind, string Url, string Project);
}
