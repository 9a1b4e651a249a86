using Zensaren.Model;

namespace Zensaren.Package.Remote
{
    //------------- RefMove ---------------
    /// <summary>
    /// One ref-move observed on a distant mirror: the ref's name, its old and new
    /// values, when it moved, who moved it and why.
    /// </summary>
    public sealed record RefMove(string Name, string Old, string New, string At, RemoteAuthor By, string Why);
}
