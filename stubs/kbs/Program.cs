// Stand-in for Jandarma's KBS guest notification service (SOAP 1.1, KBS_Tesis_Servis/SrvShsYtkTml.svc), reached through
// Kbs:JandarmaEndpoint. It answers the operations Services/JandarmaKbs.cs builds: it checks the login and the fields,
// keeps each facility's open guest records (in memory and in Kbs:DataDirectory/state.json), accepts well-formed notices
// and refuses malformed ones with the service's Basarili/HataKodu/Mesaj fields. Routes under /stand-in/ are for checks.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var config = app.Configuration;
var directory = Path.GetFullPath(config["Kbs:DataDirectory"] ?? "kbs-data");
Directory.CreateDirectory(directory);
var statePath = Path.Combine(directory, "state.json");
var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var state = File.Exists(statePath) ? JsonSerializer.Deserialize<KbsState>(File.ReadAllText(statePath), jsonOptions)! : new KbsState();
var facilities = Pairs(config["Kbs:Facilities"]);
var registeredNames = Pairs(config["Kbs:RegisteredNames"]);
var failures = new ConcurrentQueue<string>();
var log = new ConcurrentQueue<KbsLogEntry>();

XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
XNamespace service = "http://tempuri.org/";
XNamespace data = "http://schemas.datacontract.org/2004/07/KBS_Tesis_Servis";
XNamespace instance = "http://www.w3.org/2001/XMLSchema-instance";
string[] operations = ["ParametreListele", "MusteriKimlikNoGiris", "MusteriYabanciGiris", "MusteriKimlikNoCikis",
    "MusteriYabanciCikis", "MusteriKimlikNoGuncelle", "MusteriYabanciGuncelle"];
string[] parameterTypes = ["CINSIYET", "MEDENIHAL", "ULKE", "CKSTIP", "KULLANIMSEKLI"];
var turkey = TimeSpan.FromHours(3);

IResult Xml(int status, XElement body) => Results.Text(
    new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap.NamespaceName),
        new XElement(soap + "Body", body))).ToString(SaveOptions.DisableFormatting),
    "text/xml; charset=utf-8", null, status);

IResult Fault(string code, string text) => Xml(500, new XElement(soap + "Fault",
    new XElement("faultcode", new XAttribute(XNamespace.Xmlns + "a", "http://schemas.microsoft.com/ws/2005/05/addressing/none"), code),
    new XElement("faultstring", new XAttribute(XNamespace.Xml + "lang", "tr-TR"), text)));

IResult Answer(string operation, string code, string message, params XElement[] extra) => Xml(200,
    new XElement(service + operation + "Response",
        new XElement(service + operation + "Result",
            new XAttribute(XNamespace.Xmlns + "a", data.NamespaceName), new XAttribute(XNamespace.Xmlns + "i", instance.NamespaceName),
            extra,
            new XElement(data + "Basarili", code == "Basarili" ? "true" : "false"),
            new XElement(data + "HataKodu", code),
            new XElement(data + "Mesaj", message))));

app.MapPost("/KBS_Tesis_Servis/SrvShsYtkTml.svc", async (HttpContext context) =>
{
    var (operation, facility, key, result) = await HandleAsync(context);
    var status = result is IStatusCodeHttpResult { StatusCode: { } code } ? code : 200;
    log.Enqueue(new KbsLogEntry(DateTimeOffset.UtcNow, operation, facility, key, status, context.Items["code"] as string));
    while (log.Count > 5000) log.TryDequeue(out _);
    return result;
});

async Task<(string? Operation, string? Facility, string? Key, IResult Result)> HandleAsync(HttpContext context)
{
    if (failures.TryDequeue(out var failure))
    {
        context.Items["code"] = failure;
        if (failure == "http500") return (null, null, null, Results.Text("Service Unavailable", "text/plain", null, 500));
        if (failure == "fault") return (null, null, null, Fault("a:InternalServiceFault", "Sunucu isteği işleyemedi."));
        if (failure == "slow") await Task.Delay(TimeSpan.FromSeconds(40), context.RequestAborted);
    }
    if (context.Request.ContentType?.StartsWith("text/xml", StringComparison.OrdinalIgnoreCase) != true)
        return (null, null, null, Results.StatusCode(415));
    XDocument document;
    try
    {
        using var reader = XmlReader.Create(context.Request.Body,
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4_000_000, Async = true });
        document = await XDocument.LoadAsync(reader, LoadOptions.None, context.RequestAborted);
    }
    catch (XmlException)
    {
        return (null, null, null, Results.StatusCode(400));
    }
    var call = document.Root?.Name == soap + "Envelope" ? document.Root.Element(soap + "Body")?.Elements().FirstOrDefault() : null;
    var operation = call?.Name.Namespace == service ? call.Name.LocalName : null;
    var action = context.Request.Headers["SOAPAction"].ToString();
    if (call is null || operation is null || !operations.Contains(operation) || action != $"\"{service.NamespaceName}ISrvShsYtkTml/{operation}\"")
        return (operation, null, null, Fault("a:ActionNotSupported", $"'{action}' eylemi bu hizmette tanımlı değil."));

    var user = call.Element(service + "KullaniciTC")?.Value.Trim() ?? "";
    var facility = call.Element(service + "TssKod")?.Value.Trim() ?? "";
    var password = call.Element(service + "Sifre")?.Value ?? "";
    IResult Refuse(string code, string message)
    {
        context.Items["code"] = code;
        return Answer(operation!, code, message);
    }
    if (failure is "VTHatasi" or "GenelHata" or "YetkiHatasi" or "KimlikDogrulamaHatasi")
        return (operation, facility, null, Refuse(failure, "Servis bu isteği şu an işleyemedi."));
    if (!IsTurkishId(user) || facility.Length == 0 || !facility.All(char.IsAsciiDigit) || password.Length == 0
        || (facilities.Count > 0 && facilities.GetValueOrDefault(facility) != password))
        return (operation, facility, null, Refuse("KimlikDogrulamaHatasi", "Kullanıcı, tesis kodu ya da şifre hatalı."));

    if (operation == "ParametreListele")
        return (operation, facility, null, parameterTypes.Contains(call.Element(service + "parametreTuru")?.Value.Trim())
            ? Refuse("Basarili", "Basarili") : Refuse("GirdiHatasi", "Parametre türü tanımsız."));

    var guest = call.Element(service + "musteri");
    string? Field(string name) =>
        guest?.Element(data + name) is { } element && element.Attribute(instance + "nil")?.Value != "true" ? element.Value.Trim() : null;
    bool Time(string name, out DateTime value) =>
        DateTime.TryParseExact(Field(name), "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    var identity = operation.StartsWith("MusteriKimlikNo", StringComparison.Ordinal);
    var number = Field(identity ? "KIMLIKNO" : "BELGENO") ?? "";
    var key = (identity ? "K:" : "Y:") + number;
    var exit = operation.EndsWith("Cikis", StringComparison.Ordinal);
    var entry = operation.EndsWith("Giris", StringComparison.Ordinal);
    var now = DateTime.SpecifyKind(DateTime.UtcNow + turkey, DateTimeKind.Unspecified);

    // The service's field rules; the first one broken is reported as GirdiHatasi.
    var problem = guest is null ? "musteri bilgisi yok."
        : identity ? (IsTurkishId(number) ? null : "KIMLIKNO geçerli bir T.C. kimlik numarası değil.")
        : number.Length is 0 or > 30 || !number.All(c => char.IsAsciiLetterOrDigit(c) || c is '/' or '-') ? "BELGENO geçersiz." : null;
    DateTime enteredAt = default, exitedAt = default;
    if (problem is null && exit)
        problem = Field("CKSTIP") is not ("TESISTENCIKIS" or "SEHVEN") ? "CKSTIP geçersiz."
            : !Time("CKSTRH", out exitedAt) ? "CKSTRH geçersiz." : null;
    if (problem is null && !exit)
        problem = !Time("GRSTRH", out enteredAt) ? "GRSTRH geçersiz."
            : Field("ILERITARIHLI") is not ("true" or "false") ? "ILERITARIHLI geçersiz."
            : Field("ILERITARIHLI") == "false" && enteredAt > now.AddMinutes(10) ? "Giriş tarihi ileri tarihli; ILERITARIHLI belirtilmemiş."
            : Field("KULLANIMSEKLI") != "KONAKLAMA" ? "KULLANIMSEKLI geçersiz."
            : Field("ODANO") is not { Length: > 0 and <= 15 } ? "ODANO 1-15 karakter olmalı."
            : (identity || entry) && Field("ULKKOD") is not { Length: > 0 } ? "ULKKOD eksik."
            : (identity || entry) && !Field("ULKKOD")!.All(c => char.IsLetter(c) || c == '_') ? "ULKKOD geçersiz."
            : null;
    if (problem is null && operation == "MusteriYabanciGiris")
        problem = Field("ADI") is not { Length: > 0 and <= 100 } ? "ADI eksik."
            : Field("SOYADI") is not { Length: > 0 and <= 100 } ? "SOYADI eksik."
            : Field("CINSIYET") is not ("KADIN" or "ERKEK") ? "CINSIYET geçersiz."
            : !DateTime.TryParseExact(Field("DOGUMTARIHI"), "yyyy-MM-dd'T'00:00:00", CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var born) || born > now ? "DOGUMTARIHI geçersiz."
            : string.IsNullOrEmpty(Field("MEDENIHAL")) ? "MEDENIHAL eksik."
            : guest!.Element(data + "ANAADI") is null || guest.Element(data + "BABADI") is null ? "ANAADI ve BABADI alanları gönderilmeli."
            : null;
    if (problem is not null) return (operation, facility, key, Refuse("GirdiHatasi", problem));

    lock (state)
    {
        var open = state.Open.TryGetValue(facility, out var records) ? records : state.Open[facility] = [];
        var record = open.GetValueOrDefault(key);
        XElement[] name = [];
        if (entry)
        {
            if (record is not null && (record.Room != Field("ODANO") || record.EnteredAt != enteredAt))
                return (operation, facility, key, Refuse("YeniKayitBasarisiz", "Kişinin tesiste açık kaydı var; önce çıkışını bildirin."));
            open[key] = record ?? new GuestRecord(key, Field("ODANO")!, enteredAt, Field("ULKKOD"),
                identity ? registeredNames.GetValueOrDefault(number) : $"{Field("ADI")} {Field("SOYADI")}", null, null);
            if (identity && registeredNames.GetValueOrDefault(number) is { } registered && registered.LastIndexOf(' ') is > 0 and var space)
                name = [new XElement(data + "ADI", registered[..space]), new XElement(data + "SOYADI", registered[(space + 1)..])];
        }
        else if (record is null)
            return (operation, facility, key, Refuse("KayitBulunamadi", "Kişinin tesiste açık kaydı bulunamadı."));
        else if (exit)
        {
            if (exitedAt < record.EnteredAt)
                return (operation, facility, key, Refuse("GirdiHatasi", "Çıkış tarihi giriş tarihinden önce olamaz."));
            open.Remove(key);
            state.Closed.Add(record with { ExitedAt = exitedAt, ExitType = Field("CKSTIP") });
        }
        else open[key] = record with { Room = Field("ODANO")!, EnteredAt = enteredAt, Country = Field("ULKKOD") ?? record.Country };
        File.WriteAllText(statePath + ".tmp", JsonSerializer.Serialize(state, jsonOptions));
        File.Move(statePath + ".tmp", statePath, overwrite: true);
        context.Items["code"] = "Basarili";
        return (operation, facility, key, Answer(operation, "Basarili", "Basarili", name));
    }
}

// Makes the next call fail: VTHatasi, GenelHata, YetkiHatasi, KimlikDogrulamaHatasi, fault (SOAP fault), http500, slow (40 s).
app.MapPost("/stand-in/fail-next/{mode:regex(^(VTHatasi|GenelHata|YetkiHatasi|KimlikDogrulamaHatasi|fault|http500|slow)$)}", (string mode) =>
{
    failures.Enqueue(mode);
    return Results.Ok(new { queued = failures.Count });
});
app.MapGet("/stand-in/log", () => Results.Ok(log.ToList()));
app.MapGet("/stand-in/records", () =>
{
    lock (state) return Results.Text(JsonSerializer.Serialize(state, jsonOptions), "application/json");
});

app.Run();

// The Turkish identity number rule: 11 digits, no leading zero, two check digits.
static bool IsTurkishId(string value)
{
    if (value.Length != 11 || value[0] == '0' || !value.All(char.IsAsciiDigit)) return false;
    var d = value.Select(c => c - '0').ToArray();
    var tenth = ((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10;
    return d[9] == (tenth + 10) % 10 && d[10] == d.Take(10).Sum() % 10;
}

// "KEY=VALUE" pairs separated by ';' or ',' (values may hold spaces, e.g. a registered name).
static Dictionary<string, string> Pairs(string? text) =>
    (text ?? "").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(x => x.Split('=', 2, StringSplitOptions.TrimEntries)).Where(x => x.Length == 2)
        .ToDictionary(x => x[0], x => x[1]);

sealed record KbsLogEntry(DateTimeOffset At, string? Operation, string? FacilityCode, string? RecordKey, int Status, string? Code);

sealed record GuestRecord(string Key, string Room, DateTime EnteredAt, string? Country, string? Name, DateTime? ExitedAt, string? ExitType);

sealed class KbsState
{
    public Dictionary<string, Dictionary<string, GuestRecord>> Open { get; set; } = [];
    public List<GuestRecord> Closed { get; set; } = [];
}
