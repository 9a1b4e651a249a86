/*
 * Turns the fixed English labels printed on drawings into a drawing's language, using a nested
 * table keyed first by the English label and then by language code. Of is the only lookup.
 * English, an unset language, an unlisted label, or a language missing from that label's row all
 * give back the English label itself, so an unknown word never fails, it only stays untranslated.
 * The list of languages and the check of a language code are handed on to DrawingLanguage, so
 * which languages are offered is decided there and not by the rows of this table.
 */
using Zensaren.Drawing;

namespace Zensaren.Platform;

/// A diagram's words in whatever language it was drawn in.
public static class DrawingWords
{
    /// <summary>
    /// The outer key is the exact English text passed to Of, case included: "Cut" and "LINES" are
    /// separate keys, and "cut" finds nothing. The language codes are matched the same way, so "DE"
    /// does not find "de". Every row here carries the same ten codes. None has "en", because Of
    /// returns the key for English before it looks anything up. A row added without some language
    /// prints the English for that language. Two labels may share one translation, as French does
    /// for "dashed" and "dashes". That does no harm, since lookup only ever runs from English to
    /// another language.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Words = new()
    {
        ["LEGEND"] = new()
        {
            ["ro"] = "LEGENDĂ",
            ["es"] = "LEYENDA",
            ["de"] = "LEGENDE",
            ["fr"] = "LÉGENDE",
            ["da"] = "SIGNATURFORKLARING",
            ["it"] = "LEGENDA",
            ["pl"] = "LEGENDA",
            ["pt"] = "LEGENDA",
            ["lo"] = "ຄຳອະທິບາຍສັນຍາລັກ",
            ["zh"] = "图例",
        },
        ["LINES"] = new()
        {
            ["ro"] = "LINII",
            ["es"] = "LÍNEAS",
            ["de"] = "LINIEN",
            ["fr"] = "TRAITS",
            ["da"] = "LINJER",
            ["it"] = "LINEE",
            ["pl"] = "LINIE",
            ["pt"] = "LINHAS",
            ["lo"] = "ເສັ້ນ",
            ["zh"] = "线型",
        },
        ["Cut"] = new()
        {
            ["ro"] = "Secționat",
            ["es"] = "Cortado",
            ["de"] = "Geschnitten",
            ["fr"] = "Coupé",
            ["da"] = "Snit",
            ["it"] = "Sezionato",
            ["pl"] = "Przekrój",
            ["pt"] = "Cortado",
            ["lo"] = "ຕັດ",
            ["zh"] = "剖切",
        },
        ["Seen"] = new()
        {
            ["ro"] = "Văzut",
            ["es"] = "Visto",
            ["de"] = "Ansicht",
            ["fr"] = "Vu",
            ["da"] = "Set",
            ["it"] = "Visto",
            ["pl"] = "Widok",
            ["pt"] = "Visto",
            ["lo"] = "ເຫັນ",
            ["zh"] = "可见",
        },
        ["Hidden"] = new()
        {
            ["ro"] = "Ascuns",
            ["es"] = "Oculto",
            ["de"] = "Verdeckt",
            ["fr"] = "Caché",
            ["da"] = "Skjult",
            ["it"] = "Nascosto",
            ["pl"] = "Niewidoczne",
            ["pt"] = "Oculto",
            ["lo"] = "ເຊື່ອງ",
            ["zh"] = "隐藏",
        },
        ["Overhead"] = new()
        {
            ["ro"] = "Deasupra",
            ["es"] = "Superior",
            ["de"] = "Darüber",
            ["fr"] = "Au-dessus",
            ["da"] = "Over",
            ["it"] = "Sovrastante",
            ["pl"] = "Nad",
            ["pt"] = "Acima",
            ["lo"] = "ເທິງຫົວ",
            ["zh"] = "上方",
        },
        ["Beyond"] = new()
        {
            ["ro"] = "Dincolo",
            ["es"] = "Más allá",
            ["de"] = "Dahinter",
            ["fr"] = "Au-delà",
            ["da"] = "Bagved",
            ["it"] = "Oltre",
            ["pl"] = "Dalej",
            ["pt"] = "Além",
            ["lo"] = "ໄກອອກໄປ",
            ["zh"] = "远处",
        },
        ["Membrane"] = new()
        {
            ["ro"] = "Membrană",
            ["es"] = "Membrana",
            ["de"] = "Membran",
            ["fr"] = "Membrane",
            ["da"] = "Membran",
            ["it"] = "Membrana",
            ["pl"] = "Membrana",
            ["pt"] = "Membrana",
            ["lo"] = "ເຍື່ອ",
            ["zh"] = "防水膜",
        },
        ["continuous"] = new()
        {
            ["ro"] = "continuă",
            ["es"] = "continua",
            ["de"] = "durchgehend",
            ["fr"] = "continu",
            ["da"] = "fuldt optrukket",
            ["it"] = "continua",
            ["pl"] = "ciągła",
            ["pt"] = "contínua",
            ["lo"] = "ຕໍ່ເນື່ອງ",
            ["zh"] = "实线",
        },
        ["dashed"] = new()
        {
            ["ro"] = "întreruptă",
            ["es"] = "discontinua",
            ["de"] = "gestrichelt",
            ["fr"] = "tirets",
            ["da"] = "stiplet",
            ["it"] = "tratteggiata",
            ["pl"] = "kreskowa",
            ["pt"] = "tracejada",
            ["lo"] = "ເສັ້ນປະ",
            ["zh"] = "虚线",
        },
        ["dotted"] = new()
        {
            ["ro"] = "punctată",
            ["es"] = "de puntos",
            ["de"] = "gepunktet",
            ["fr"] = "pointillé",
            ["da"] = "prikket",
            ["it"] = "punteggiata",
            ["pl"] = "kropkowa",
            ["pt"] = "pontilhada",
            ["lo"] = "ເສັ້ນຈຸດ",
            ["zh"] = "点线",
        },
        ["dashdot"] = new()
        {
            ["ro"] = "linie-punct",
            ["es"] = "trazo y punto",
            ["de"] = "Strichpunkt",
            ["fr"] = "trait mixte",
            ["da"] = "streg-prik",
            ["it"] = "tratto e punto",
            ["pl"] = "kreska-kropka",
            ["pt"] = "traço e ponto",
            ["lo"] = "ຂີດ-ຈຸດ",
            ["zh"] = "点划线",
        },
        ["dashdotdot"] = new()
        {
            ["ro"] = "linie-două puncte",
            ["es"] = "trazo y dos puntos",
            ["de"] = "Strich-Zweipunkt",
            ["fr"] = "trait mixte à deux points",
            ["da"] = "streg-prik-prik",
            ["it"] = "tratto e due punti",
            ["pl"] = "kreska-dwie kropki",
            ["pt"] = "traço e dois pontos",
            ["lo"] = "ຂີດ-ສອງຈຸດ",
            ["zh"] = "双点划线",
        },
        ["dashes"] = new()
        {
            ["ro"] = "liniuțe",
            ["es"] = "trazos",
            ["de"] = "Striche",
            ["fr"] = "tirets",
            ["da"] = "streger",
            ["it"] = "tratti",
            ["pl"] = "kreski",
            ["pt"] = "traços",
            ["lo"] = "ຂີດ",
            ["zh"] = "短划",
        },
        ["IL"] = new()
        {
            ["ro"] = "CR",
            ["es"] = "CF",
            ["de"] = "SH",
            ["fr"] = "FE",
            ["da"] = "BK",
            ["it"] = "QS",
            ["pl"] = "RD",
            ["pt"] = "CF",
            ["lo"] = "ລະດັບກົ້ນ",
            ["zh"] = "管底",
        },
        ["Low point"] = new()
        {
            ["ro"] = "Punct jos",
            ["es"] = "Punto bajo",
            ["de"] = "Tiefpunkt",
            ["fr"] = "Point bas",
            ["da"] = "Lavpunkt",
            ["it"] = "Punto basso",
            ["pl"] = "Punkt najniższy",
            ["pt"] = "Ponto baixo",
            ["lo"] = "ຈຸດຕ່ຳ",
            ["zh"] = "低点",
        },
        ["(none in this view)"] = new()
        {
            ["ro"] = "(niciunul în această vedere)",
            ["es"] = "(ninguno en esta vista)",
            ["de"] = "(keine in dieser Ansicht)",
            ["fr"] = "(aucun dans cette vue)",
            ["da"] = "(ingen i denne visning)",
            ["it"] = "(nessuno in questa vista)",
            ["pl"] = "(brak w tym widoku)",
            ["pt"] = "(nenhum nesta vista)",
            ["lo"] = "(ບໍ່ມີໃນມຸມມອງນີ້)",
            ["zh"] = "（此视图中没有）",
        },
        ["(none on this sheet's views)"] = new()
        {
            ["ro"] = "(niciunul în vederile acestei planșe)",
            ["es"] = "(ninguno en las vistas de esta lámina)",
            ["de"] = "(keine in den Ansichten dieses Plans)",
            ["fr"] = "(aucun dans les vues de cette feuille)",
            ["da"] = "(ingen i dette arks visninger)",
            ["it"] = "(nessuno nelle viste di questa tavola)",
            ["pl"] = "(brak w widokach tego arkusza)",
            ["pt"] = "(nenhum nas vistas desta prancha)",
            ["lo"] = "(ບໍ່ມີໃນມຸມມອງຂອງແຜ່ນນີ້)",
            ["zh"] = "（本图纸的视图中没有）",
        },
    };

    /// <summary>
    /// Both lookups must hit, or the input word comes back unchanged. For example, Of("Hidden",
    /// "de") gives "Verdeckt". Of("Hidden", "en"), Of("Hidden", null) and Of("Hidden", "sv") all
    /// return "Hidden": the first two are caught by the guard, and the last finds the row but no
    /// "sv" entry. Of("Section", "de") returns "Section" because there is no such row. The "en" and
    /// null checks run before the table is touched, so English output never depends on the table's
    /// contents.
    /// </summary>
    public static string Of(string word, string? lang) =>
        lang is not null && lang != "en" && Words.TryGetValue(word, out var row) && row.TryGetValue(lang, out var w) ? w : word;

    /// <summary>
    /// This is read from DrawingLanguage once, when the class is first initialised, not on each
    /// use. A language listed there but missing from a row of Words still works: Of simply prints
    /// the English label for it.
    /// </summary>
    public static readonly string[] Languages = DrawingLanguage.Languages;

    /// <summary>
    /// This passes straight through to DrawingLanguage.Known. What it returns for an unlisted or
    /// oddly cased code is decided there, not by the table above.
    /// </summary>
    public static string Known(string lang) => DrawingLanguage.Known(lang);
}
