namespace Zensaren.Platform;

/// <summary>A module that registers its parts with the platform.</summary>
public interface IZensarenModule
{
    string Id { get; }

    string Name { get; }

    void Register(IModuleRegistry registry);

    /// <summary>The schema the module is written against.</summary>
    public int SchemaVersion => 1;
}
