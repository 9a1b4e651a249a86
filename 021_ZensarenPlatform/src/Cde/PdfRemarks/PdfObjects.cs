/*
 * Record types model PDF values, each deriving from PdfObj so arrays, dictionaries and streams can
 * hold any kind of value.
 */
using System.Collections.Generic;

namespace Zensaren.Platform.Cde.PdfRemarks;

public abstract record PdfObj { }
public sealed record PdfNull : PdfObj { public static readonly PdfNull Value = new(); }
public sealed record PdfBool(bool Value) : PdfObj;
public sealed record PdfNumber(double Value) : PdfObj;
public sealed record PdfString(byte[] Bytes) : PdfObj;
public sealed record PdfName(string Value) : PdfObj;
public sealed record PdfArray(List<PdfObj> Items) : PdfObj;
public sealed record PdfRef(int Num, int Gen) : PdfObj;
public sealed record PdfKeyword(string Value) : PdfObj;
public sealed record PdfDict(Dictionary<string, PdfObj> Map) : PdfObj
{
    /// <summary>
    /// Returns null instead of throwing when the key is absent, so callers must check the result or
    /// call Has first.
    /// </summary>
    public PdfObj? this[string key] => Map.GetValueOrDefault(key);
    public bool Has(string key) => Map.ContainsKey(key);
    public static PdfDict Empty() => new(new Dictionary<string, PdfObj>());
}
public sealed record PdfStream(PdfDict Dict, byte[] Raw) : PdfObj;
