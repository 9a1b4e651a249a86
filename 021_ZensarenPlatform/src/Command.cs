namespace Zensaren.Platform;

/// <summary>
/// Command handlers written in place (<c>Command.On</c>), kept by owner and name until a module's
/// <c>Register</c> hands them to the registry under their command names.
/// </summary>
internal static class Command
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Owner, string Name), CommandHandler> Handlers = new();

    /// <summary>Keeps a handler under its owner and name; a later one of the same name replaces it.</summary>
    public static void On(string owner, string name, CommandHandler handler) => Handlers[(owner, name)] = handler;

    /// <summary>The handler kept under the owner and name.</summary>
    public static CommandHandler Of(string owner, string name)
        => Handlers.TryGetValue((owner, name), out var handler) ? handler
            : throw new InvalidOperationException($"No command {owner}.{name} was set.");
}
