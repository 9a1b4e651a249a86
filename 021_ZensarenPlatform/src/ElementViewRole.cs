using System;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// An element-anchored view role. AppliesTo tells whether the role applies to
/// a view and an entity. ElementOf gives the element an entity belongs to.
/// Make creates the view from a command context, the entity and the role's
/// JSON settings, and returns a string.
/// </summary>
public sealed record ElementViewRole(
    string Id,
    string Title,
    Func<IModelView, Entity, bool> AppliesTo,
    Func<Entity, string> ElementOf,
    Func<ICommandContext, Entity, JsonObject, string> Make);
