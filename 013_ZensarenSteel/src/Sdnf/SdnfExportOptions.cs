/*
 * Groups four optional settings, each null by default, into one immutable record with value
 * equality.
 */
using System;
using System.Collections.Generic;

namespace Zensaren.Steel.Sdnf;

public sealed record SdnfExportOptions(
    IReadOnlySet<string>? Storeys = null,
    IReadOnlySet<string>? Hidden = null,
    DateTime? Now = null,
    IReadOnlySet<string>? Kinds = null);
