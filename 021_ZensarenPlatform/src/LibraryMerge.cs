namespace Zensaren.Platform;

public static partial class LibraryMerge
{
    /// <summary>A row the project does not have yet: it is added.</summary>
    public const string Add = "add";

    /// <summary>A row the project already has as it is in the file.</summary>
    public const string Same = "same";

    /// <summary>What the project has stands.</summary>
    public const string Keep = "keep";
    /// <summary>What it is in the file wins (<c>replace</c> reads the same).</summary>
    public const string Update = "update";
    /// <summary>Both: the file's comes in under a name of its own.</summary>
    public const string Both = "both";
    /// <summary>Skip: nothing of it comes in.</summary>
    public const string Skip = "skip";

    /// <summary>The choices for a material.</summary>
    public static readonly string[] MaterialChoices = { Keep, Update, Both };
    /// <summary>The choices for an element type.</summary>
    public static readonly string[] TypeChoices = { Update, Both, Skip };
    /// <summary>The choices a row has when it names none of its own.</summary>
    public static readonly string[] Unified = { Both, Update, Skip };
}
