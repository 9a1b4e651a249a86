using Zensaren.Model;

namespace Zensaren.Package.Remote
{
    //------------- RemoteAuthor ---------------
    /// <summary>
    /// The author of a remote ref-move.
    /// </summary>
    public sealed record RemoteAuthor(string Screen, string Email);
}
