/*
 * Declares two module ports: one adds a model's elements to an analytical contribution, the other
 * returns structural loads data for a query.
 */
using Zensaren.Model;

namespace Zensaren.Platform.Analysis;

public interface IAnalyticalElements
{
    void Contribute(IModelView m, AnalyticalContribution into);
}

public interface IStructuralLoads
{
    StructuralLoadsData For(IQueryContext query, AnalyticalOptions? options = null);
}
