/*
 * Ports for openings: voids over a whole model at an offset, and provision openings of one host
 * entity.
 */
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Coordination;

public interface IOpeningVoids
{
    IEnumerable<OpeningVoid> Voids(IModelView m, double offset);
}

public interface IProvisionOpenings
{
    IEnumerable<ProvisionOpening> Of(IModelView m, IServices services, Entity host, double offset = 0);
}
