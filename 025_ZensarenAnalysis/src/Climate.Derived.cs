using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis;
