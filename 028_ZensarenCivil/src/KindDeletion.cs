#nullable enable

using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Deletion rules of the entourage kinds feature:
/// <list type="bullet">
///   <item>a kind that still has figures cannot be deleted;</item>
///   <item>deleting a kind deletes its picture, too, if nothing points at it anymore.</item>
/// </list></summary>
internal sealed class KindDeletion : IDeletion
{
   /// <inheritdoc/>
   public void Check(IModelView m, Entity e, IReadOnlySet<string> deleting)
   {
      if(e.Class == "ZensarenEntourageKind")
      {
         // Figures being deleted in the same command are not counted, so a kind can be deleted
         // together with all its figures.
         int n = m.OfClass("ZensarenEntourage").Count(x => x.Str("kind") == e.Id
            && !deleting.Contains(x.Id));
         if(n > 0) throw new CommandException($"„{e.Name}” is used by {n} figure(s): give them another kind first.");
      }
      else if(e.Class == "ZensarenImage")
      {
         // Kinds being deleted in the same command do not hold their picture, so a kind and its
         // picture can go together.
         Entity? owner = m.OfClass("ZensarenEntourageKind").FirstOrDefault(k => k.Str("image") == e.Id
            && !deleting.Contains(k.Id));
         if(owner != null) throw new CommandException($"„{e.Name}” is the picture of the entourage kind „{owner.Name}”: delete the kind first.");
      }
   }

   /// <inheritdoc/>
   public bool Delete(ICommandContext ctx, string id)
   {
      Entity? e = ctx.Model.Get(id);
      // Anything but a kind returns false and is left to other deletions.
      if(e==null || e.Class!="ZensarenEntourageKind") return false;

      // The kind is removed before the picture check, so the kind itself no longer counts as a
      // user of its picture.
      ctx.Remove(id);

      // the picture, too, if nothing else uses it
      Images.DropIfUnused(ctx, e.Str("image"), id);
      return true;
   }
}
