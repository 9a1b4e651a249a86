namespace Zensaren.Platform;

/// <summary>ZaltanorBIM's own choices of language and connection, kept by the client.</summary>
public static class ZaltanorLocale
{
    /// <summary>
    /// Defaults to false, so L returns the English name until the client sets this.
    /// </summary>
    public static bool Thai { get; set; }

    /// <summary>ZaltanorBIM offline — features that would reach a server are refused.</summary>
    public static bool Offline { get; set; }

    /// <summary>The one place a feature's network request goes, so it stays refused — and named as what it
    /// is — rather than failing deep inside an HTTP client.</summary>
    public static void RefuseNetwork()
    {
        // When online this returns without doing anything; callers must call it before any
        // request, because the request itself is never checked here.
        if (Offline)
            throw new CommandException("ZaltanorBIM ทำงานในเครื่องของคุณ ฟังก์ชันนี้ที่ต้องเชื่อมเซิร์ฟเวอร์ภายนอกถูกปิดไว้");
    }

    /// <summary>The Thai reading of a shown name, and the shown name itself where no Thai is agreed or the
    /// reader has not asked for it.</summary>
    public static string L(string english) => Thai && Th.TryGetValue(english, out string? thai) ? thai : english;

    // The title-block field names.
    private static readonly Dictionary<string, string> Th = new()
    {
        ["PROJECT"] = "โครงการ",
        ["SHEET"] = "ชื่อแผ่นงาน",
        ["REV"] = "แก้ไขครั้งที่",
        ["STATUS"] = "สถานะ",
        ["NUMBER"] = "เลขที่แผ่น",
        ["SCALE"] = "มาตราส่วน",
        ["DATE"] = "วันที่",
        ["DRAWN BY"] = "เขียนแบบ",
        ["CHECKED BY"] = "ตรวจแบบ",
    };
}
