namespace Zensaren.Platform
{
  /// <summary>
  /// Keeps guest calls away from files on the host's computer.
  /// Whether the current flow of work is a guest call is carried
  /// along asynchronous calls, so it has to be set where that work
  /// begins.
  /// </summary>
  public static class HostFiles
  {
    public const string Refused =
      "A guest cannot reach files on the host's computer.";

    /// <summary>
    /// AsyncLocal flows the flag into awaited continuations, so a guest call stays marked after
    /// awaits, but a value set inside an awaited method does not reach its caller.
    /// </summary>
    static readonly System.Threading.AsyncLocal<bool> _guest = new();

    public static bool GuestCall
    {
      get => _guest.Value;
      set => _guest.Value = value;
    }

    /// <summary>
    /// Run a path through this before handing it to a compiler or to
    /// System.IO. Outside any guest call it changes nothing.
    /// </summary>
    public static string Check(string path)
    {
      // Throws whatever the path, so a guest is refused every file rather than only some.
      if (GuestCall) throw new CommandException(Refused);
      return path;
    }
  }
}
