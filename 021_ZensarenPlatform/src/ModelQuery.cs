// ModelQuery.cs — an IQueryContext over a live model, plus the small helper modules use.
//
// Owns / knows about:
//   - ModelQuery: wraps an IModelView as the query surface ids are resolved against; no geometry, no quantities; services and
//     descriptors only where they are handed in.
//   - Types.Of(m, entity): the element's type entity — the IfcRelDefinesByType relating it, else the record it cached on itself (attrs.ifc.type.record);
//     with a class given, the relating one only if it is of that class.
