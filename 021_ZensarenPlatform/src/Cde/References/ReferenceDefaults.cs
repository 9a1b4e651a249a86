using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Platform.Cde.References;

/// <summary>The default, adaptable reference data: the CDE's fixed base folder structure,
/// the library's document-type classification, the usual issuing bodies, and the
/// checklist of supporting documents. Expressed as plain JSON with names in Romanian
/// and English.</summary>
public static class ReferenceDefaults
{
    /// <summary>
    /// Both language keys are always present, so readers can choose "ro" or "en" without checking
    /// which exists.
    /// </summary>
    private static JsonObject Name(string ro, string en) =>
        new() { ["ro"] = ro, ["en"] = en };

    private static JsonObject Folder(string id, string ro, string en, string? derived = null, params JsonObject[] children)
    {
        // Children are spread into a new array, so each child node gets this folder as its parent.
        // A node that already has a parent cannot be passed again, which is why each call builds
        // fresh nodes.
        JsonObject f = new() { ["id"] = id, ["name"] = Name(ro, en), ["children"] = new JsonArray([.. children]) };
        // The "derived" key is added only when a value is given, so its absence marks a folder
        // whose contents are filed by hand.
        if (derived is not null) f["derived"] = derived;
        return f;
    }

    /// <summary>The fixed base folder structure: administrative records, input data,
    /// permits and agreements, authorisations and reference models, then the issued
    /// written documents and the issued drawings. Those last two carry a derived value
    /// naming the list they collect.</summary>
    public static JsonArray Folders() => new()
    {
        Folder("admin", "00 Administrativ", "00 Administrative"),
        Folder("input", "01 Date de intrare", "01 Input data",
            null,
            Folder("input-cu", "Certificat de urbanism", "Urbanism certificate"),
            Folder("input-cf", "Extras CF și cadastru", "Land-book extract and cadastre"),
            Folder("input-topo", "Ridicare topografică", "Topographic survey"),
            Folder("input-geo", "Studiu geotehnic", "Geotechnical study"),
            Folder("input-audits", "Expertize și audituri", "Expert reports and audits")),
        Folder("permits", "02 Avize și acorduri", "02 Permits and agreements",
            null,
            Folder("permits-utilities", "Utilități", "Utilities"),
            Folder("permits-fire", "Securitate la incendiu", "Fire safety"),
            Folder("permits-health", "Sănătate publică", "Public health"),
            Folder("permits-environment", "Mediu", "Environment"),
            Folder("permits-other", "Altele", "Others")),
        Folder("authorisations", "03 Autorizații", "03 Authorisations"),
        Folder("models", "04 Modele de referință", "04 Reference models"),
        Folder("issued-documents", "05 Piese scrise emise", "05 Issued written documents", "documents"),
        Folder("issued-sheets", "06 Piese desenate emise", "06 Issued drawings", "sheets")
    };

    /// <summary>
    /// The kind defaults to "text", and every field in Types() relies on that default.
    /// </summary>
    private static JsonObject Field(string key, string ro, string en, string kind = "text") =>
        new() { ["key"] = key, ["label"] = Name(ro, en), ["kind"] = kind };

    /// <summary>
    /// The folder argument is stored as given and should match a folder id from Folders(), such as
    /// "input-cf" or "admin"; nothing here checks it.
    /// </summary>
    private static JsonObject Type(string id, string ro, string en, string folder, int? validityMonths = null, bool checklist = false, params JsonObject[] fields)
    {
        // Fields are copied into a new array, so the same Field call cannot be shared between two
        // types; "cu" and "cf" each build their own "parcel" field.
        JsonObject t = new() { ["id"] = id, ["name"] = Name(ro, en), ["folder"] = folder, ["fields"] = new JsonArray([.. fields]) };
        // The validity term is written only when one is given, so a type without "validityMonths"
        // has no expiry. For example, "cu" carries 12 and "cf" carries none.
        if (validityMonths is int v) t["validityMonths"] = v;
        // The flag is written only when true, so readers must treat a missing "checklist" as
        // false.
        if (checklist) t["checklist"] = true;
        return t;
    }

    /// <summary>The document types the library files against: each with the folder it
    /// files under, an optional validity term in months, an optional checklist flag,
    /// and its own extra fields.</summary>
    public static JsonArray Types() => new()
    {
        Type("cu", "Certificat de urbanism", "Urbanism certificate", "input-cu", 12, true,
            Field("purpose", "Scopul emiterii", "Purpose"), Field("parcel", "Număr cadastral", "Cadastral number")),
        Type("aviz", "Aviz", "Permit (aviz)", "permits-other", 12),
        Type("acord", "Acord", "Agreement", "permits-other", 12),
        Type("autorizatie", "Autorizație", "Authorisation", "authorisations", 12, false,
            Field("works", "Lucrări autorizate", "Works authorised")),
        Type("cf", "Extras de carte funciară", "Land-book extract", "input-cf", null, false,
            Field("landBook", "Număr carte funciară", "Land-book number"), Field("parcel", "Număr cadastral", "Cadastral number")),
        Type("cadastru", "Documentație cadastrală", "Cadastral documentation", "input-cf"),
        Type("studiu-geo", "Studiu geotehnic", "Geotechnical study", "input-geo"),
        Type("topo", "Ridicare topografică", "Topographic survey", "input-topo"),
        Type("expertiza", "Expertiză / audit", "Expert report / audit", "input-audits"),
        Type("tema", "Temă de proiectare", "Design brief", "admin"),
        Type("contract", "Contract", "Contract", "admin"),
        Type("corespondenta", "Corespondență", "Correspondence", "admin"),
        Type("model", "Model de referință", "Reference model", "models"),
        Type("altul", "Altul", "Other", "admin")
    };

    /// <summary>Which folder each document type is organised under, keyed by type id.
    /// Types without an id or a folder are skipped.</summary>
    public static JsonObject TypeFolders(JsonArray types)
    {
        // Every key is a type id and every value the id of the folder that type files under, e.g.
        // "cu" maps to "input-cu".
        JsonObject map = [];
        // Only object elements are read; nulls and other values in the array are passed over
        // without error.
        foreach (JsonObject t in types.OfType<JsonObject>())
        {
            // A type whose id is missing or not a JSON string throws on the cast. Only an absent
            // id or a JSON null gets here as null and is skipped, as is a missing folder below.
            string? id = (string?)t["id"]; if (id is null) continue;
            string? folder = (string?)t["folder"]; if (folder is null) continue;
            // A repeated id overwrites the earlier entry, so the last type with that id decides
            // its folder.
            map[id] = folder;
        }
        return map;
    }

    /// <summary>Issuing bodies the authorisations are asked from. An adaptable
    /// suggestion list.</summary>
    public static readonly string[] Issuers =
    [
        "Primăria", "Consiliul Județean",
        "ISU", "DSP", "APM", "OCPI",
        "Apă-Canal", "Distribuție Energie Electrică",
        "Distribuție Gaze Naturale", "Telekom", "Salubritate"
    ];

    /// <summary>
    /// The folder given here, like the one in Type, is expected to be one of the child folder ids
    /// from Folders().
    /// </summary>
    private static JsonObject Item(string key, string group, string ro, string en, string folder) =>
        new() { ["key"] = key, ["group"] = group, ["label"] = Name(ro, en), ["folder"] = folder };

    /// <summary>The checklist catalogue of common supporting documents: utility, safety,
    /// health and environment approvals plus the standing studies, each in its group
    /// and carrying the folder it files under.</summary>
    public static JsonArray Checklist() => new()
    {
        Item("water", "utilities", "Alimentare cu apă", "Water supply", "permits-utilities"),
        Item("sewerage", "utilities", "Canalizare", "Sewerage", "permits-utilities"),
        Item("electricity", "utilities", "Alimentare cu energie electrică", "Electricity", "permits-utilities"),
        Item("gas", "utilities", "Alimentare cu gaze naturale", "Natural gas", "permits-utilities"),
        Item("telecom", "utilities", "Telefonizare", "Telecommunications", "permits-utilities"),
        Item("waste", "utilities", "Salubritate", "Waste collection", "permits-utilities"),
        Item("transport", "utilities", "Transport urban", "Urban transport", "permits-utilities"),
        Item("fire", "safety", "Securitate la incendiu", "Fire safety", "permits-fire"),
        Item("civil-protection", "safety", "Protecție civilă", "Civil protection", "permits-fire"),
        Item("health", "health", "Sănătatea populației", "Public health", "permits-health"),
        Item("environment", "environment", "Actul administrativ al autorității pentru protecția mediului",
            "The environmental agency's decision", "permits-environment"),
        Item("study-geo", "studies", "Studiu geotehnic", "Geotechnical study", "input-geo"),
        Item("study-topo", "studies", "Ridicare topografică", "Topographic survey", "input-topo")
    };
}
