using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>Thai production cost forms for a priced model. Layout only: column
/// sets, Thai headings, chapter shares, heading and sign-offs.</summary>
public static class ThaiForms
{
    // Chapter names → the Thai construction term shown on the form.
    static readonly Dictionary<string, string> Chapters = new()
    {
        ["Demolition"] = "งานรื้อถอน",
        ["Earthworks"] = "งานดิน",
        ["Foundations"] = "งานฐานราก",
        ["Structure"] = "งานโครงสร้าง",
        ["Walls"] = "งานผนังและงานก่ออิฐ",
        ["Roof"] = "งานหลังคา",
        ["Doors and windows"] = "งานประตูหน้าต่าง",
        ["Finishes and insulation"] = "งานตกแต่งและงานฉนวน",
        ["Installations"] = "งานระบบ",
        ["Site works"] = "งานเตรียมการและงานชั่วคราว",
        ["Other"] = "งานอื่นๆ",
    };

    /// <summary>The chapter heading for display: a <c>Group · </c>
    /// prefix is kept and the chapter part Thai.</summary>
    public static string ChapterTh(string name)
    {
        // Splits on the last " · ", so with several group prefixes only the final segment is
        // looked up and translated. Names not in Chapters pass through unchanged.
        int i = name.LastIndexOf(" · ", StringComparison.Ordinal);
        string prefix = i < 0 ? "" : name[..(i + 3)];
        string eng = i < 0 ? name : name[(i + 3)..];
        return prefix + (Chapters.TryGetValue(eng, out var th) ? th : eng);
    }

    static string Money(double v, bool raw) => MoneyText.Plain(v, raw);

    static string Qty(double v, bool raw) => raw
        ? Math.Round(v, 3).ToString(CultureInfo.InvariantCulture)
        : v.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Numeric column indices at or beyond the header count are dropped, so a narrower form can
    /// reuse a longer list.
    /// </summary>
    static HashSet<int> Numbers(int count, params int[] columns) =>
        columns.Where(c => c < count).ToHashSet();

    /// <summary>Fields of the model's project sheet, in display order (empty
    /// ones simply do not appear).</summary>
    public static readonly string[] InfoKeys =
        ["name", "group", "subdistrict", "district", "province",
        "owner", "formNo", "date", "area", "chair", "member1", "member2"];

    /// <summary>The model's project-info sheet (entity attribute <c>info</c>) as an object.</summary>
    public static JsonObject InfoOf(Entity e) => e.Attrs["info"] as JsonObject ?? [];

    /// <summary>
    /// A value that is missing, not a JSON value, or not a string reads as "", which callers treat
    /// as an absent field.
    /// </summary>
    static string Field(JsonObject info, string key) =>
        info[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>Project heading for the forms, from the sheet with the Project
    /// name as fallback: project, group/activity, location, owner, แบบ No.,
    /// and the preparation date.</summary>
    static string Heading(IQueryContext q, EstimateResult r)
    {
        var info = InfoOf(r.Entity);
        var headline = new List<string>
        {
            "ชื่อโครงการ/งานก่อสร้าง: " + (Field(info, "name") is { Length: > 0 } nm ? nm : Sheets.ProjectName(q)),
        };
        if (Field(info, "group") is { Length: > 0 } grp) headline.Add("กลุ่มงาน/งาน: " + grp);
        // The location parts each get their Thai prefix and empty ones are left out. With none
        // filled, the whole location line is dropped.
        var place = string.Join(" ",
            (new[] { ("ต.", "subdistrict"), ("อ.", "district"), ("จ.", "province") })
                .Select(x => Field(info, x.Item2) is { Length: > 0 } v ? x.Item1 + v : "")
                .Where(x => x.Length > 0));
        if (place.Length > 0) headline.Add("สถานที่ก่อสร้าง: " + place);
        if (Field(info, "owner") is { Length: > 0 } owner) headline.Add("หน่วยงานเจ้าของโครงการ: " + owner);
        if (Field(info, "formNo") is { Length: > 0 } no) headline.Add("แบบเลขที่: " + no);
        if (Field(info, "date") is { Length: > 0 } date) headline.Add("คำนวณราคากลางเมื่อวันที่ " + date);
        return string.Join(" · ", headline);
    }

    /// <summary>Signature blocks: an empty row, then a signature line for each
    /// committee member filled from the project sheet (left to sign by hand
    /// when empty); every row ends in <paramref name="blanks"/> empty columns.</summary>
    static void Signatures(List<FormRow> rows, JsonObject info, int blanks)
    {
        // name from the sheet, or a line to sign by hand (both with spaces
        // inside the brackets, per the form)
        string Name(string key) =>
            Field(info, key) is { Length: > 0 } v
                ? "( " + v + " )"
                : "(                                        )";
        // The spacer and signature rows are padded to the form's width: the two leading cells plus
        // blanks. Por5 passes 6 and Por6 passes 5, which matches eight and seven headers.
        rows.Add(new FormRow(["", "", .. Blank(blanks)], null, "subtotal"));
        // chairman first, then the two other committee members
        foreach (var (key, title) in new[] {
            ("chair", "ประธานกรรมการกำหนดราคากลาง"),
            ("member1", "กรรมการกำหนดราคากลาง"),
            ("member2", "กรรมการกำหนดราคากลาง") })
            rows.Add(new FormRow(["",
                "ลงชื่อ ........................................ " + title + " " + Name(key),
                .. Blank(blanks)], null, "subtotal"));
    }

    static string[] Blank(int n) => [.. Enumerable.Repeat("", n)];

    /// <summary>ปร.4 — bill of quantities and prices with material and labour
    /// per line. "(ยังไม่มีราคา)"-lines stay visible but carry nothing.</summary>
    public static CostForm Por4(IQueryContext q, EstimateResult r, bool raw)
    {
        var headers = new[] { "ลำดับที่", "รายการ", "จำนวน", "หน่วย", "ค่าวัสดุ/หน่วย", "ค่าวัสดุ",
            "ค่าแรงงาน/หน่วย", "ค่าแรงงาน", "รวมค่าวัสดุและค่าแรงงาน", "หมายเหตุ" };
        var rows = new List<FormRow>();
        // The full ค่างานต้นทุน after the line rows, as Thai ปร.4 does: the
        // chapter uplifts (overhead & profit, VAT) are not per line.
        void Total(string label, Sums n, string style)
        {
            // The material column in the totals adds the M, E and T sums, the same three parts
            // each line shows under material. It is rounded to satang before display.
            double sum = Math.Round(n.M + n.E + n.T, 2);
            rows.Add(new FormRow(
                ["", label, "", "", "", Money(sum, raw), "", Money(n.L, raw), Money(n.Direct, raw), ""],
                null, style));
        }
        for (var g = 0; g < r.Chapters.Count; g++)
        {
            var ch = r.Chapters[g];
            rows.Add(new FormRow([$"{g + 1}", ChapterTh(ch.Name), .. Blank(8)], null, "chapter"));
            for (var p = 0; p < ch.Lines.Count; p++)
            {
                var l = ch.Lines[p];
                // Material per unit covers M, E and T together. The amount columns use the
                // V-prefixed values, so an unpriced line shows its quantity but the priced columns
                // carry nothing.
                double mat = l.M + l.E + l.T;
                rows.Add(new FormRow(
                    [$"{g + 1}.{p + 1}", l.Priced ? l.Name : l.Name + " (ยังไม่มีราคา)",
                        Qty(l.Qty, raw), l.Unit, Money(mat, raw), Money(l.VM + l.VE + l.VT, raw),
                        Money(l.L, raw), Money(l.VL, raw), Money(l.Value, raw), ""],
                    l.Key, "line"));
            }
            Total("รวม" + ChapterTh(ch.Name), ch.Sums, "subtotal");
        }
        Total("รวมค่างานต้นทุนทั้งสิ้น", r.Totals.Direct, "total");
        var note = UnpricedNote(r);
        // The unpriced note goes both into the title and, without its leading " · ", as a closing
        // row, so it appears in the table as well.
        if (note.Length > 0)
            rows.Add(new FormRow(["", "หมายเหตุ:" + note.TrimStart(' ', '·'), .. Blank(8)], null, "subtotal"));
        return new CostForm("por4", "แบบ ปร.4 รายการปริมาณงานและราคา",
            $"{Heading(q, r)} · {r.Entity.Name} · {r.Settings.Currency}{note}", headers, rows, Numbers(headers.Length, 2, 4, 5, 6, 7, 8));
    }

    /// <summary>"ยังไม่ได้ใส่ราคา ไม่รวมในยอดนี้:"-note for a title; empty when priced.</summary>
    static string UnpricedNote(EstimateResult r) => r.Unpriced.Count == 0
        ? ""
        : " · ยังไม่ได้ใส่ราคา ไม่รวมในยอดนี้: "
            + string.Join(", ", r.Unpriced.Select(u =>
                (ClassTh.TryGetValue(u.Class, out var th) ? th : u.Name) + " " + u.Count + " รายการ"));

    /// <summary>IFC class of unpriced elements → Thai work term.</summary>
    static readonly Dictionary<string, string> ClassTh = new()
    {
        ["IfcRoof"] = "หลังคา", ["IfcWall"] = "ผนัง", ["IfcDoor"] = "ประตู",
        ["IfcWindow"] = "หน้าต่าง", ["IfcSlab"] = "พื้น", ["IfcColumn"] = "เสา",
        ["IfcBeam"] = "คาน", ["IfcFooting"] = "ฐานราก", ["IfcStair"] = "บันได",
    };

    /// <summary>ปร.5 — summary of construction: each chapter's works cost
    /// (ค่าก่อสร้าง) gets the factor F on top, then VAT and grand
    /// total; a short project summary and the sign-offs follow.</summary>
    public static CostForm Por5(IQueryContext q, EstimateResult r, bool raw)
    {
        // Thai colloquial form: total of the works cost with F, the 7%
        // VAT held out as its own column, the VAT-inclusive total.
        // Model factor, else net over direct total, else 1.
        var set = r.Settings;
        var t = r.Totals;
        // The model factor wins. Without one, F is net over direct, for example 1,307,000 /
        // 1,000,000 = 1.3070. It falls back to 1 when the direct total is zero, to avoid dividing
        // by zero.
        double f = set.FactorF ?? (t.DirectTotal > 0 ? t.Net / t.DirectTotal : 1);
        var headers = new[] { "ลำดับที่", "รายการ", "ค่างานต้นทุน", "Factor F", "ค่าก่อสร้าง", "ภาษีมูลค่าเพิ่ม", "รวมเป็นเงิน", "หมายเหตุ" };
        var rows = new List<FormRow>();
        var shares = Costing.Shares(r);
        for (var i = 0; i < shares.Count; i++)
        {
            // Costing.Shares supplies each chapter's part of the net, VAT and total. Only the
            // chapter's own direct cost is read from ch.Sums.
            var (ch, direct, net, vat) = shares[i];
            rows.Add(new FormRow(
                [$"{i + 1}", ChapterTh(ch.Name), Money(ch.Sums.Direct, raw), f.ToString("0.0000", CultureInfo.InvariantCulture),
                    Money(direct, raw), Money(net, raw), Money(vat, raw), ""],
                "chapter:" + ch.Name, "line"));
        }
        rows.Add(new FormRow(
            ["", "รวมค่าก่อสร้างทั้งสิ้น", Money(t.Direct.Direct, raw), f.ToString("0.0000", CultureInfo.InvariantCulture),
                Money(t.Net, raw), Money(t.Vat, raw), Money(t.Total, raw), ""],
            null, "total"));
        rows.Add(new FormRow(["", "(" + BahtText(t.Total) + ")", .. Blank(6)], null, "subtotal"));
        // building area from the project sheet: average rate per square metre
        var info = InfoOf(r.Entity);
        // The area is parsed with invariant culture, so only a dot works as the decimal separator.
        // A missing, unparseable or non-positive area leaves out the per-square-metre row.
        if (double.TryParse(Field(info, "area"), NumberStyles.Float, CultureInfo.InvariantCulture, out var area) && area > 0)
            rows.Add(new FormRow(
                ["", $"ขนาดหรือเนื้อที่อาคาร {area.ToString("0.##", CultureInfo.InvariantCulture)} ตารางเมตร เฉลี่ย {Money(Math.Round(t.Total / area, 2), raw)} บาท/ตารางเมตร", .. Blank(6)], null, "subtotal"));
        Signatures(rows, info, 6);
        var basis = set.FactorF is null
            ? "Factor F คำนวณจากค่าดำเนินการ กำไร และภาษีที่ตั้งไว้"
            : set.FactorIncludesVat
                ? "Factor F รวมภาษีมูลค่าเพิ่มแล้ว"
                : $"บวกภาษีมูลค่าเพิ่ม {set.Vat:0.##}% หลัง Factor F";
        return new CostForm("por5", "แบบ ปร.5 สรุปค่าก่อสร้าง",
            $"{Heading(q, r)} · {r.Entity.Name} · {r.Settings.Currency} · {basis}{UnpricedNote(r)}",
            headers, rows, Numbers(headers.Length, 2, 3, 4, 5, 6));
    }

    /// <summary>ปร.6 — project summary over every priced estimate in the
    /// model: one row per estimate with its works cost, construction cost
    /// and totals; <paramref name="first"/> is used as computed and gives the
    /// heading and sign-offs.</summary>
    public static CostForm Por6(IQueryContext q, EstimateResult first, bool raw)
    {
        // One row per estimate, then the sums over all of them.
        var headers = new[] { "ลำดับที่", "ประเภทงาน / รายการ", "ค่างานต้นทุน", "ค่าก่อสร้าง", "ภาษีมูลค่าเพิ่ม", "รวมเป็นเงิน", "หมายเหตุ" };
        var rows = new List<FormRow>();
        double gDirect = 0, gNet = 0, gVat = 0, gTotal = 0;
        int i = 1;
        // Estimates are ordered by name in the current culture, so the row order can change with
        // the culture. The passed-in estimate is reused as already computed rather than
        // recomputed.
        foreach (var e in q.Model.OfClass("IfcCostSchedule").OrderBy(x => x.Name, StringComparer.CurrentCulture))
        {
            var res = e.Id == first.Entity.Id ? first : Costing.Compute(q, e);
            // i starts at 1 and is bumped before the row is added, so the rows are numbered i - 1.
            // After the loop, i - 1 is the count of estimates shown in the title.
            i++;
            var x = res.Totals;
            gDirect += x.Direct.Direct;
            gNet += x.Net;
            gVat += x.Vat;
            gTotal += x.Total;
            rows.Add(new FormRow(
                [$"{i - 1}", e.Name,
                    Money(x.Direct.Direct, raw), Money(x.Net, raw), Money(x.Vat, raw), Money(x.Total, raw),
                    ""],
                null, "line"));
        }
        // Summing rounded totals can leave float noise, so the grand total is rounded to satang
        // before it is shown and written in words.
        gTotal = Math.Round(gTotal, 2);
        rows.Add(new FormRow(
            ["", "รวมค่าก่อสร้างทั้งสิ้น", Money(gDirect, raw), Money(gNet, raw), Money(gVat, raw), Money(gTotal, raw), ""],
            null, "total"));
        rows.Add(new FormRow(["", "(" + BahtText(gTotal) + ")", .. Blank(5)], null, "subtotal"));
        Signatures(rows, InfoOf(first.Entity), 5);
        return new CostForm("por6", "แบบ ปร.6 สรุปค่าก่อสร้างทั้งโครงการ",
            $"{Heading(q, first)} · {first.Settings.Currency} · จาก {i - 1} รายการประมาณราคา{UnpricedNote(first)}",
            headers, rows, Numbers(headers.Length, 2, 3, 4, 5));
    }

    // ---- baht text ----------------------------------------------------------

    static readonly string[] Digits = ["ศูนย์", "หนึ่ง", "สอง", "สาม", "สี่", "ห้า", "หก", "เจ็ด", "แปด", "เก้า"];
    static readonly string[] Places = ["", "สิบ", "ร้อย", "พัน", "หมื่น", "แสน"];

    /// <summary>
    /// Reads a group of at most six digits, since Places only reaches "แสน".
    /// </summary>
    static string Below(long n)
    {
        var s = n.ToString(CultureInfo.InvariantCulture);
        var b = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            int d = s[i] - '0', pos = s.Length - 1 - i;
            if (d == 0) continue;
            // The tens digit reads 2 as "ยี่สิบ" and 1 as bare "สิบ", so 21 gives "ยี่สิบเอ็ด" and
            // 10 gives "สิบ".
            if (pos == 1) b.Append(d == 2 ? "ยี่สิบ" : d == 1 ? "สิบ" : Digits[d] + "สิบ");
            else if (pos == 0) b.Append(d == 1 && s.Length > 1 ? "เอ็ด" : Digits[d]);
            else b.Append(Digits[d]).Append(Places[pos]);
        }
        return b.ToString();
    }

    static string Number(long n)
    {
        if (n == 0) return "ศูนย์";
        var groups = new Stack<long>();
        // Splits into millions from the low end, and the stack hands the groups back high first.
        // 2,000,500 gives groups 2 then 500 and reads "สองล้านห้าร้อย".
        for (long v = n; v > 0; v /= 1_000_000) groups.Push(v % 1_000_000);
        var b = new StringBuilder();
        int left = groups.Count;
        foreach (var g in groups)
        {
            left--;
            // An all-zero group adds no words but still gets its "ล้าน" while a lower group
            // follows. So 1,000,000,000,000 reads "หนึ่งล้านล้าน".
            if (g > 0) b.Append(Below(g));
            if (left > 0) b.Append("ล้าน");
        }
        return b.ToString();
    }

    /// <summary>An amount in Thai baht text: บาท and สตางค์, ถ้วน when whole.</summary>
    public static string BahtText(double amount)
    {
        // Rounds the absolute value to whole satang, half away from zero, so 1234.505 gives 123451
        // satang and the sign is handled only by the "ลบ" prefix. A negative amount that rounds to
        // zero satang still gets "ลบ".
        long satang = (long)Math.Round(Math.Abs(amount) * 100, MidpointRounding.AwayFromZero);
        long baht = satang / 100, stg = satang % 100;
        var s = new StringBuilder(amount < 0 ? "ลบ" : "");
        // The baht part is skipped when there is a satang part and no whole baht, so 0.50 reads
        // "ห้าสิบสตางค์". At 0.00 it reads "ศูนย์บาทถ้วน".
        if (baht > 0 || stg == 0) s.Append(Number(baht)).Append("บาท");
        s.Append(stg == 0 ? "ถ้วน" : Number(stg) + "สตางค์");
        return s.ToString();
    }
}
