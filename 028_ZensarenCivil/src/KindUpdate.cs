#nullable enable

using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Validates the kind of an edited entourage figure: it must be one of the built-in ones or one of
/// the project's kinds.</summary>
internal sealed class KindUpdate : IElementUpdate
{
   /// <inheritdoc/>
   public void Updated(ICommandContext ctx, Entity before, Entity after)
   {
      // An unchanged kind is not checked again, so editing other fields of a figure whose kind is
      // no longer valid still succeeds.
      if(after.Class!="ZensarenEntourage" || after.Str("kind")==before.Str("kind")) return;
      string? k = after.Str("kind");
      if(Entourage.Find(k)!=null) return;   // a built-in one
      // Only an existing project entity of the kind class is accepted, not just any id.
      if(k!=null && ctx.Model.Get(k) is Entity e && e.Class=="ZensarenEntourageKind") return;
      throw new CommandException("An entourage is one of " + string.Join(", ", Entourage.Kinds.Select(k => k.Key))
         + ", or a kind of the project's.");
   }
}
