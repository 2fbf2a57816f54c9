/*
 * Turns guest notices into SOAP envelopes for the Jandarma KBS guest-reporting service, and turns
 * its replies into send results. Describe derives a record key and fingerprint for a guest, and
 * the key's prefix later tells Exit and Update which operation family to use. Build dispatches on
 * the notice kind to CheckIn, Exit or Update. Each returns either a request assembled by Request
 * and Envelope, or a Problem that carries only a user message. Parse reads the reply under the
 * same operation name, maps the service's error code to an unavailable, retry or rejected outcome,
 * and masks document numbers in any text it passes on. All state is static and read-only, so
 * nothing is held between calls.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Jandarma's KBS is a SOAP service. Turkish guests are reported under their
/// identity number and country code; everyone else under their document number
/// with name, birth date and gender, and with their parents' names where known.
/// Room numbers are limited to fifteen characters by the service.
/// </summary>
public static class JandarmaKbs
{
    /// <summary>
    /// Public so callers can use it as the service address; the envelopes built here do not contain
    /// it.
    /// </summary>
    public const string DefaultEndpoint = "https://vatandas.jandarma.gov.tr/KBS_Tesis_Servis/SrvShsYtkTml.svc";
    /// <summary>
    /// Operation used by TestRequest. Action and Parse both build names from the operation, so this
    /// same value goes to them for the probe.
    /// </summary>
    public const string TestOperation = "ParametreListele";
    /// <summary>
    /// Upper bound applied by Room to every ODANO value sent.
    /// </summary>
    private const int RoomNumberLength = 15;

    /// <summary>
    /// SOAP 1.1 envelope namespace, used for Envelope, Body and Fault.
    /// </summary>
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    /// <summary>
    /// Namespace of the operation, credential and response wrapper elements; Action also builds the
    /// SOAPAction value from it.
    /// </summary>
    private static readonly XNamespace Service = "http://tempuri.org/";
    /// <summary>
    /// Namespace of every guest field and of every element read inside a result, such as sonuc and
    /// HataKodu.
    /// </summary>
    private static readonly XNamespace Data = "http://schemas.datacontract.org/2004/07/KBS_Tesis_Servis";
    /// <summary>
    /// XML Schema instance namespace, used only for the nil attribute that Nil writes and Text
    /// reads.
    /// </summary>
    private static readonly XNamespace Instance = "http://www.w3.org/2001/XMLSchema-instance";
    // The service has no time-zone element; Turkey observes a fixed UTC+3 offset.
    private static readonly TimeSpan TurkeyOffset = TimeSpan.FromHours(3);

    /// <summary>Long digit runs left in a rejection: document numbers are personal data.</summary>
    private static readonly Regex LongNumber = new(@"\d{9,}", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Returned by Exit and Update when the notice has no record key, or one that Key cannot parse.
    /// </summary>
    private const string NoRecordMessage = "Kollukta kişinin açık kaydı bulunamadı; kaydı Jandarma KBS'nin web ekranından denetleyin.";

    /// <summary>
    /// A guest's record key and a fingerprint of the facts reported for it.
    /// </summary>
    public static KbsRecord? Describe(ReservationGuest guest)
    {
        // Without a document number there is no key to report under, so the guest is left
        // undescribed.
        if (string.IsNullOrEmpty(guest.DocumentNumber))
        {
            return null;
        }
        var identity = UsesIdentityNumber(guest);
        // "K:" marks an identity-number record and "Y:" a document-number record. Key parses
        // exactly these prefixes, so both must change together. For example, a foreign guest with
        // passport "AB123" gets "Y:AB123".
        var recordKey = (identity ? "K:" : "Y:") + guest.DocumentNumber;
        // Identity-number records hash only the key and nationality, the only guest facts CheckIn
        // sends for them. For other guests, every detail the foreign check-in sends is included.
        // Missing optional values become empty strings, so each fact keeps its position.
        string[] facts = identity
            ? [recordKey, guest.Nationality]
            : [recordKey, guest.Nationality, guest.FirstName, guest.LastName,
                guest.FatherName ?? string.Empty, guest.MotherName ?? string.Empty,
                guest.BirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
                guest.Gender?.ToString() ?? string.Empty];
        // The facts are joined with newlines, encoded as UTF-8 and hashed with SHA-256. The
        // 64-character lower-case hex string changes whenever any reported fact changes.
        return new KbsRecord(
            recordKey,
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(string.Join('\n', facts)))));
    }

    /// <summary>
    /// Any kind other than check-in, check-out or cancel is sent as an update. Check-out and cancel
    /// share the exit operations and differ only in the CKSTIP code.
    /// </summary>
    internal static JandarmaRequest Build(KbsCredentials credentials, KbsGuestNotice notice) => notice.Kind switch
    {
        KbsNotificationKind.CheckIn => CheckIn(credentials, notice),
        KbsNotificationKind.CheckOut => Exit(credentials, notice, "TESISTENCIKIS"),
        KbsNotificationKind.Cancel => Exit(credentials, notice, "SEHVEN"),
        _ => Update(credentials, notice),
    };

    /// <summary>Cheap liveness probe: it lists a parameter type and carries no guest data.</summary>
    internal static XDocument TestRequest(KbsCredentials credentials) => Envelope(TestOperation, credentials,
        new XElement(Service + "parametreTuru", "CINSIYET"));

    /// <summary>
    /// Builds the quoted SOAPAction value: the service namespace, the interface name and the
    /// operation, wrapped in double quotes.
    /// </summary>
    internal static string Action(string operation) => $"\"{Service.NamespaceName}ISrvShsYtkTml/{operation}\"";

    /// <summary>
    /// Formats an instant as Turkish local wall-clock time with no offset and with seconds dropped.
    /// </summary>
    internal static string Time(DateTimeOffset value)
    {
        // Converting first matters near midnight: an instant at 21:30:45 UTC becomes 00:30 on the
        // next day in Turkey.
        var turkey = value.ToOffset(TurkeyOffset);
        // Seconds and fractions are set to zero, so that example is written with seconds 00.
        // DateTimeKind.Unspecified keeps the formatter from adding any zone.
        return new DateTime(turkey.Year, turkey.Month, turkey.Day, turkey.Hour, turkey.Minute, 0, DateTimeKind.Unspecified)
            .ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads a reply to the named operation. The expected element names are derived from the
    /// operation, so it must be the one that was sent. documentNumber is the value to hide in any
    /// rejection text.
    /// </summary>
    internal static (KbsSendResult Result, string? Code) Parse(string operation, HttpStatusCode status, string body, string? documentNumber)
    {
        XElement? result = null;
        string? fault = null;
        // Malformed XML, a prohibited DTD or an oversized body all raise XmlException. Both values
        // then stay null, which leads into the unavailable branch below.
        try
        {
            var envelope = Load(body).Root?.Element(Soap + "Body");
            // Fault children are unqualified in SOAP 1.1, so faultcode is looked up without a
            // namespace.
            fault = envelope?.Element(Soap + "Fault")?.Element("faultcode")?.Value;
            // For MusteriYabanciGiris, for example, the reply must hold
            // MusteriYabanciGirisResponse and inside it MusteriYabanciGirisResult, both in the
            // service namespace.
            result = envelope?.Element(Service + operation + "Response")?.Element(Service + operation + "Result");
        }
        catch (XmlException)
        {
        }
        // A non-200 status, or a missing result even with a 200, means the call was not answered.
        // That is reported as unavailable, never as a rejection of the guest.
        if (status != HttpStatusCode.OK || result is null)
        {
            // Without a fault the code reads like "HTTP 500", and a 200 reply with no result gives
            // "HTTP 200". With a fault, the code is the cleaned fault code.
            var code = fault is null ? $"HTTP {(int)status}" : Clean(fault);
            return (KbsSendResult.Unavailable(fault is null
                ? $"Kolluğun servisinden beklenmeyen yanıt geldi ({code})."
                : $"Kolluğun servisi isteği işleyemedi ({code})."), code);
        }
        // Some replies wrap the outcome in sonuc; otherwise the flags are read directly from the
        // result.
        var answer = result.Element(Data + "sonuc") ?? result;
        var success = answer.Element(Data + "Basarili")?.Value.Trim();
        // Only the literal values true or 1 count as success, so a missing flag is a failure.
        var accepted = success is "true" or "1";
        // A missing error code becomes BILINMEYEN, which the switch below treats as retryable.
        var rawCode = answer.Element(Data + "HataKodu")?.Value.Trim() ?? "BILINMEYEN";
        if (accepted)
        {
            // Only the identity-number check-in reply is read for the name the service holds for
            // that person.
            var registered = operation == "MusteriKimlikNoGiris" ? RegisteredName(result) : null;
            return (KbsSendResult.Sent(null, registered), "Basarili");
        }
        // The rejection text quotes back what we sent — the guest's document
        // number among it — so it never leaves this process unmasked.
        var message = Mask(answer.Element(Data + "Mesaj")?.Value, documentNumber);
        // The message follows a colon, with trailing dots and spaces trimmed, because the
        // sentences below add their own full stop.
        var detail = message is null ? string.Empty : ": " + message.TrimEnd('.', ' ');
        // Authentication codes mean the facility settings need attention. Database, general and
        // missing codes, and a success code paired with a false flag, count as transient. Any
        // other code rejects this guest, shown with the service's masked message if there is one,
        // otherwise with a fixed text for the code.
        var outcome = rawCode switch
        {
            "YetkiHatasi" or "KimlikDogrulamaHatasi" => KbsSendResult.Unavailable(
                $"Kolluk bağlantıyı kabul etmedi{detail}. Tesis kodunu, yetkilinin T.C. kimlik numarasını, şifreyi ve Jandarma KBS sayfasında işletmenin internet adresinin (IP) tanımlı olduğunu denetleyin."),
            "VTHatasi" or "GenelHata" or "BILINMEYEN" or "Basarili" => KbsSendResult.Retry(
                $"Kolluğun servisi geçici bir hata bildirdi{detail}."),
            _ => KbsSendResult.Rejected(message ?? rawCode switch
            {
                "KayitBulunamadi" => "Kollukta kişinin açık kaydı bulunamadı.",
                "YeniKayitBasarisiz" => "Kolluk girişi kaydedemedi.",
                "GuncellemeBasarisiz" => "Kolluk güncellemeyi kaydedemedi.",
                "SilmeBasarisiz" => "Kolluk çıkışı kaydedemedi.",
                "GirdiHatasi" => "Kolluk gönderilen bilgilerde tutarsızlık buldu.",
                _ => "Kolluk bildirimi kabul etmedi.",
            }),
        };
        // The code came from the service and is passed on, so it is cleaned first.
        return (outcome, Clean(rawCode));
    }

    /// <summary>The name the service registered for a Turkish guest's record.</summary>
    private static string? RegisteredName(XElement result)
    {
        // Both name parts are read directly from the result, not from sonuc.
        var name = Text(result.Element(Data + "ADI"));
        var surname = Text(result.Element(Data + "SOYADI"));
        // A name is reported only when both parts are present.
        return name is null || surname is null ? null : name + " " + surname;
    }

    /// <summary>
    /// An element that is absent, marked xsi:nil="true" or blank counts as no value; otherwise its
    /// trimmed text is returned.
    /// </summary>
    private static string? Text(XElement? element) =>
        element is null || element.Attribute(Instance + "nil")?.Value == "true" || string.IsNullOrWhiteSpace(element.Value)
            ? null
            : element.Value.Trim();

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true for any Turkish ID document. It is
    /// also true for a passport or residence permit whose number starts with 99 and passes the
    /// Turkish ID check. Nothing else qualifies.
    /// </summary>
    private static bool UsesIdentityNumber(ReservationGuest guest) => guest.DocumentType == GuestDocumentType.TurkishId
        || guest.DocumentType is GuestDocumentType.Passport or GuestDocumentType.ResidencePermit
            && guest.DocumentNumber?.StartsWith("99", StringComparison.Ordinal) == true
            && GuestIdentity.IsValidTurkishId(guest.DocumentNumber);

    /// <summary>
    /// Check-in is the only notice built from the guest's own details; exits and the foreign update
    /// work from the record key.
    /// </summary>
    private static JandarmaRequest CheckIn(KbsCredentials credentials, KbsGuestNotice notice)
    {
        var guest = notice.Guest;
        // The country lookup is ordinal and case-sensitive, so a lower-case code such as "de" is
        // not found.
        if (!Countries.TryGetValue(guest.Nationality, out var country))
        {
            return UnknownCountry(guest.Nationality);
        }
        // This is the same test Describe uses, so the operation chosen here agrees with the K or Y
        // record key.
        if (UsesIdentityNumber(guest))
        {
            // Elements are kept in alphabetical order of name, the order data-contract
            // serialization uses by default; place new ones accordingly. Plate and phone are sent
            // as nil.
            return Request("MusteriKimlikNoGiris", credentials,
                Field("GRSTRH", Time(notice.EnteredAt)),
                Field("ILERITARIHLI", "false"),
                Field("KIMLIKNO", guest.DocumentNumber!),
                Field("KULLANIMSEKLI", "KONAKLAMA"),
                Field("ODANO", Room(notice.RoomNumber)),
                Nil("PLKNO"), Nil("TELNO"),
                Field("ULKKOD", country));
        }
        // The foreign check-in cannot be built without both birth date and gender, so it stops
        // here with a message instead.
        if (guest.BirthDate is not { } birthDate || guest.Gender is not { } gender)
        {
            return Problem("Yabancı konuğun doğum tarihi ve cinsiyeti kolluğa bildirim için gerekli; konaklayanları düzenleyip yazın.");
        }
        // Any gender other than Female is sent as ERKEK, and the birth date is sent as midnight
        // with no offset. Missing parent names become nil elements rather than being left out.
        return Request("MusteriYabanciGiris", credentials,
            Field("ADI", guest.FirstName),
            Optional("ANAADI", guest.MotherName),
            Optional("BABADI", guest.FatherName),
            Field("BELGENO", guest.DocumentNumber!),
            Field("CINSIYET", gender == GuestGender.Female ? "KADIN" : "ERKEK"),
            Field("DOGUMTARIHI", birthDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00"),
            Field("GRSTRH", Time(notice.EnteredAt)),
            Field("ILERITARIHLI", "false"),
            Field("KULLANIMSEKLI", "KONAKLAMA"),
            Field("MEDENIHAL", "TANIMSIZ"),
            Field("ODANO", Room(notice.RoomNumber)),
            Nil("PLKNO"),
            Field("SOYADI", guest.LastName),
            Nil("TELNO"),
            Field("ULKKOD", country));
    }

    /// <summary>
    /// Builds a check-out or cancellation from the stored record key alone; the guest's current
    /// details are not consulted.
    /// </summary>
    private static JandarmaRequest Exit(KbsCredentials credentials, KbsGuestNotice notice, string type)
    {
        // The key picks the operation: a Y key uses the document-number exit and a K key the
        // identity-number exit.
        if (Key(notice.RecordKey) is not var (foreign, number))
        {
            return Problem(NoRecordMessage);
        }
        // When there is no exit time, the entry time stands in, so CKSTRH is never empty.
        var at = Time(notice.ExitedAt ?? notice.EnteredAt);
        return foreign
            ? Request("MusteriYabanciCikis", credentials,
                Field("BELGENO", number), Field("CKSTIP", type), Field("CKSTRH", at))
            : Request("MusteriKimlikNoCikis", credentials,
                Field("CKSTIP", type), Field("CKSTRH", at), Field("KIMLIKNO", number));
    }

    /// <summary>
    /// Re-sends entry time and room for an existing record; neither update carries names or birth
    /// data.
    /// </summary>
    private static JandarmaRequest Update(KbsCredentials credentials, KbsGuestNotice notice)
    {
        if (Key(notice.RecordKey) is not var (foreign, number))
        {
            return Problem(NoRecordMessage);
        }
        // The foreign update carries no country, so its nationality is not looked up and an
        // unknown one does not block it.
        if (foreign)
        {
            return Request("MusteriYabanciGuncelle", credentials,
                Field("BELGENO", number),
                Field("GRSTRH", Time(notice.EnteredAt)),
                Field("ILERITARIHLI", "false"),
                Field("KULLANIMSEKLI", "KONAKLAMA"),
                Field("ODANO", Room(notice.RoomNumber)),
                Nil("PLKNO"), Nil("TELNO"));
        }
        // Only the identity-number update sends ULKKOD, taken from the guest's current nationality
        // rather than from the record key.
        if (!Countries.TryGetValue(notice.Guest.Nationality, out var country))
        {
            return UnknownCountry(notice.Guest.Nationality);
        }
        return Request("MusteriKimlikNoGuncelle", credentials,
            Field("GRSTRH", Time(notice.EnteredAt)),
            Field("ILERITARIHLI", "false"),
            Field("KIMLIKNO", number),
            Field("KULLANIMSEKLI", "KONAKLAMA"),
            Field("ODANO", Room(notice.RoomNumber)),
            Nil("PLKNO"), Nil("TELNO"),
            Field("ULKKOD", country));
    }

    /// <summary>
    /// Used when a nationality has no entry in Countries; the unmatched code is echoed in the
    /// message.
    /// </summary>
    private static JandarmaRequest UnknownCountry(string nationality) =>
        Problem($"Uyruk ({nationality}) Jandarma KBS'nin ülke listesinde yok; bu kişiyi KBS'nin web ekranından bildirin.");

    /// <summary>
    /// A request with an empty operation and no envelope, carrying only a message for the user.
    /// </summary>
    private static JandarmaRequest Problem(string message) => new(string.Empty, null, message);

    /// <summary>
    /// Wraps the fields in the musteri parameter element, emitted in the order given.
    /// </summary>
    private static JandarmaRequest Request(string operation, KbsCredentials credentials, params XElement[] fields)
    {
        // Declaring the a and i prefixes here lets every field and nil attribute below reuse them
        // instead of repeating namespace declarations.
        var argument = new XElement(Service + "musteri",
            new XAttribute(XNamespace.Xmlns + "a", Data.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "i", Instance.NamespaceName),
            fields);
        // The operation is returned with the envelope, because Action and Parse both need that
        // same name.
        return new JandarmaRequest(operation, Envelope(operation, credentials, argument), null);
    }

    /// <summary>
    /// Every call starts with the credentials: user identity number, facility code and password.
    /// The single argument follows, which is musteri from Request or a plain element from
    /// TestRequest.
    /// </summary>
    private static XDocument Envelope(string operation, KbsCredentials credentials, XElement argument) => new(
        new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", Soap.NamespaceName),
            new XElement(Soap + "Body",
                new XElement(Service + operation,
                    new XElement(Service + "KullaniciTC", credentials.UserName),
                    new XElement(Service + "TssKod", credentials.FacilityCode),
                    new XElement(Service + "Sifre", credentials.Password),
                    argument))));

    /// <summary>
    /// Each guest field sits in the data namespace, and its value is written as element text,
    /// escaped by LINQ to XML.
    /// </summary>
    private static XElement Field(string name, string value) => new(Data + name, value);

    /// <summary>
    /// Writes an empty element with xsi:nil="true", the form Text treats as no value.
    /// </summary>
    private static XElement Nil(string name) => new(Data + name, new XAttribute(Instance + "nil", "true"));

    /// <summary>
    /// Null becomes nil, but an empty string is still sent as an empty field.
    /// </summary>
    private static XElement Optional(string name, string? value) => value is null ? Nil(name) : Field(name, value);

    /// <summary>
    /// Keeps the first 15 characters, so an 18-character room label loses its last 3.
    /// </summary>
    private static string Room(string number) => number.Length > RoomNumberLength ? number[..RoomNumberLength] : number;

    /// <summary>
    /// Parses a key from Describe: "K:12345" gives (false, "12345") and "Y:AB1" gives (true,
    /// "AB1"). A bare "K:", any other prefix, or null gives null.
    /// </summary>
    private static (bool Foreign, string Number)? Key(string? recordKey) => recordKey switch
    {
        ['K', ':', .. var number] when number.Length > 0 => (false, number),
        ['Y', ':', .. var number] when number.Length > 0 => (true, number),
        _ => null,
    };

    /// <summary>
    /// Parses a reply with DTD processing prohibited and no resolver, so no external entities are
    /// fetched. Bodies over 4,000,000 characters stop with an XmlException.
    /// </summary>
    private static XDocument Load(string body)
    {
        using var reader = XmlReader.Create(new StringReader(body), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 4_000_000,
        });
        return XDocument.Load(reader);
    }

    /// <summary>
    /// Returns text fit to show the user. An empty message or the bare success word gives null.
    /// Otherwise the given document number and every run of nine or more digits are replaced by
    /// dots.
    /// </summary>
    internal static string? Mask(string? message, string? documentNumber)
    {
        var text = message?.Trim();
        // "Basarili" alone tells the user nothing, so it is dropped like an empty message.
        if (string.IsNullOrEmpty(text) || text == "Basarili")
        {
            return null;
        }
        if (!string.IsNullOrEmpty(documentNumber))
        {
            // Matching ignores case, so a number echoed in different letter case is still hidden:
            // "Belge ab123 hatali" with number "AB123" gives "Belge ••• hatali".
            text = text.Replace(documentNumber, "•••", StringComparison.OrdinalIgnoreCase);
        }
        // This pass also hides long numbers other than the one sent, such as an identity number
        // quoted back.
        return LongNumber.Replace(text, "•••");
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, space and the characters - . : _, then caps the result at
    /// 60 characters, so a code from the service can be embedded in a message as it is.
    /// </summary>
    private static string Clean(string code)
    {
        // For example, a fault code "s:Client<>" becomes "s:Client".
        var clean = string.Concat(code.Where(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '.' or ':' or '_'));
        return clean.Length > 60 ? clean[..60] : clean;
    }

    /// <summary>
    /// The KBS wire vocabulary, keyed by two-letter country code.
    /// </summary>
    internal static readonly FrozenDictionary<string, string> Countries = new Dictionary<string, string>
    {
        ["AD"] = "ANDORRA",
        ["AE"] = "UNITED_ARAB_EMIRATES",
        ["AF"] = "AFGHANISTAN",
        ["AG"] = "ANTIGUA_AND_BARBUDA",
        ["AI"] = "ANGUILLA",
        ["AL"] = "ALBANIA",
        ["AM"] = "ARMENIA",
        ["AO"] = "ANGOLA",
        ["AQ"] = "ANTARCTICA",
        ["AR"] = "ARGENTINA",
        ["AS"] = "AMERICAN_SAMOA",
        ["AT"] = "AUSTRIA",
        ["AU"] = "AUSTRALIA",
        ["AW"] = "ARUBA",
        ["AX"] = "FINLAND",
        ["AZ"] = "AZERBAIJAN",
        ["BA"] = "BOSNIA_AND_HERZEGOVINA",
        ["BB"] = "BARBADOS",
        ["BD"] = "BANGLADESH",
        ["BE"] = "BELGIUM",
        ["BF"] = "BURKINA_FASO",
        ["BG"] = "BULGARIA",
        ["BH"] = "BAHRAIN",
        ["BI"] = "BURUNDI",
        ["BJ"] = "BENIN",
        ["BL"] = "FRANCE",
        ["BM"] = "BERMUDA",
        ["BN"] = "BRUNEI_DARUSSALAM",
        ["BO"] = "BOLIVIA",
        ["BQ"] = "NETHERLANDS_ANTILLES",
        ["BR"] = "BRAZIL",
        ["BS"] = "BAHAMAS",
        ["BT"] = "BHUTAN",
        ["BV"] = "BOUVET_ISLAND",
        ["BW"] = "BOTSWANA",
        ["BY"] = "BELARUS",
        ["BZ"] = "BELIZE",
        ["CA"] = "CANADA",
        ["CC"] = "COCOS_KEELING_ISLANDS",
        ["CD"] = "CONGO_THE_DEMOCRATIC_REPUBLIC_OF_THE_formerly_Zaire",
        ["CF"] = "CENTRAL_AFRICAN_REPUBLIC",
        ["CG"] = "CONGO_REPUBLIC_OF",
        ["CH"] = "SWITZERLAND",
        ["CI"] = "CÔTE_DIVOIRE_Ivory_Coast",
        ["CK"] = "COOK_ISLANDS",
        ["CL"] = "CHILE",
        ["CM"] = "CAMEROON",
        ["CN"] = "CHINA",
        ["CO"] = "COLOMBIA",
        ["CR"] = "COSTA_RICA",
        ["CU"] = "CUBA",
        ["CV"] = "CAPE_VERDE",
        ["CW"] = "NETHERLANDS_ANTILLES",
        ["CX"] = "CHRISTMAS_ISLAND",
        ["CY"] = "CYPRUS",
        ["CZ"] = "CZECH_REPUBLIC",
        ["DE"] = "GERMANY",
        ["DJ"] = "DJIBOUTI",
        ["DK"] = "DENMARK",
        ["DM"] = "DOMINICA",
        ["DO"] = "DOMINICAN_REPUBLIC",
        ["DZ"] = "ALGERIA",
        ["EC"] = "ECUADOR",
        ["EE"] = "ESTONIA",
        ["EG"] = "EGYPT",
        ["EH"] = "WESTERN_SAHARA",
        ["ER"] = "ERITREA",
        ["ES"] = "SPAIN",
        ["ET"] = "ETHIOPIA",
        ["FI"] = "FINLAND",
        ["FJ"] = "FIJI",
        ["FK"] = "FALKLAND_ISLANDS_MALVINAS",
        ["FM"] = "MICRONESIA",
        ["FO"] = "FAEROE_ISLANDS",
        ["FR"] = "FRANCE",
        ["GA"] = "GABON",
        ["GB"] = "UNITED_KINGDOM",
        ["GD"] = "GRENADA",
        ["GE"] = "GEORGIA",
        ["GF"] = "FRENCH_GUIANA",
        ["GG"] = "GUERNSEY",
        ["GH"] = "GHANA",
        ["GI"] = "GIBRALTAR",
        ["GL"] = "GREENLAND",
        ["GM"] = "GAMBIA",
        ["GN"] = "GUINEA",
        ["GP"] = "GUADELOUPE",
        ["GQ"] = "EQUATORIAL_GUINEA",
        ["GR"] = "GREECE",
        ["GS"] = "SOUTH_GEORGIA_AND_THE_SOUTH_SANDWICH_ISLANDS",
        ["GT"] = "GUATEMALA",
        ["GU"] = "GUAM",
        ["GW"] = "GUINEA_BISSAU",
        ["GY"] = "GUYANA",
        ["HK"] = "HONG_KONG",
        ["HM"] = "HEARD_ISLAND_AND_MCDONALD_ISLANDS",
        ["HN"] = "HONDURAS",
        ["HR"] = "CROATIA_Hrvatska",
        ["HT"] = "HAITI",
        ["HU"] = "HUNGARY",
        ["ID"] = "INDONESIA",
        ["IE"] = "IRELAND",
        ["IL"] = "ISRAEL",
        ["IM"] = "UNITED_KINGDOM",
        ["IN"] = "INDIA",
        ["IO"] = "BRITISH_INDIAN_OCEAN_TERRITORY",
        ["IQ"] = "IRAQ",
        ["IR"] = "IRAN",
        ["IS"] = "ICELAND",
        ["IT"] = "ITALY",
        ["JE"] = "JERSEY",
        ["JM"] = "JAMAICA",
        ["JO"] = "JORDAN",
        ["JP"] = "JAPAN",
        ["KE"] = "KENYA",
        ["KG"] = "KYRGYZSTAN",
        ["KH"] = "CAMBODIA",
        ["KI"] = "KIRIBATI",
        ["KM"] = "COMOROS",
        ["KN"] = "SAINT_KITTS_AND_NEVIS",
        ["KP"] = "NORTH_KOREA",
        ["KR"] = "SOUTH_KOREA",
        ["KW"] = "KUWAIT",
        ["KY"] = "CAYMAN_ISLANDS",
        ["KZ"] = "KAZAKHSTAN",
        ["LA"] = "LAO_PEOPLES_DEMOCRATIC_REPUBLIC",
        ["LB"] = "LEBANON",
        ["LC"] = "SAINT_LUCIA",
        ["LI"] = "LIECHTENSTEIN",
        ["LK"] = "SRI_LANKA",
        ["LR"] = "LIBERIA",
        ["LS"] = "LESOTHO",
        ["LT"] = "LITHUANIA",
        ["LU"] = "LUXEMBOURG",
        ["LV"] = "LATVIA",
        ["LY"] = "LIBYA",
        ["MA"] = "MOROCCO",
        ["MC"] = "MONACO",
        ["MD"] = "MOLDOVA",
        ["ME"] = "SERBIA_AND_MONTENEGRO",
        ["MF"] = "FRANCE",
        ["MG"] = "MADAGASCAR",
        ["MH"] = "MARSHALL_ISLANDS",
        ["MK"] = "MACEDONIA",
        ["ML"] = "MALI",
        ["MM"] = "MYANMAR",
        ["MN"] = "MONGOLIA",
        ["MO"] = "MACAO",
        ["MP"] = "NORTHERN_MARIANA_ISLANDS",
        ["MQ"] = "MARTINIQUE",
        ["MR"] = "MAURITANIA",
        ["MS"] = "MONTSERRAT",
        ["MT"] = "MALTA",
        ["MU"] = "MAURITIUS",
        ["MV"] = "MALDIVES",
        ["MW"] = "MALAWI",
        ["MX"] = "MEXICO",
        ["MY"] = "MALAYSIA",
        ["MZ"] = "MOZAMBIQUE",
        ["NA"] = "NAMIBIA",
        ["NC"] = "NEW_CALEDONIA",
        ["NE"] = "NIGER",
        ["NF"] = "NORFOLK_ISLAND",
        ["NG"] = "NIGERIA",
        ["NI"] = "NICARAGUA",
        ["NL"] = "NETHERLANDS",
        ["NO"] = "NORWAY",
        ["NP"] = "NEPAL",
        ["NR"] = "NAURU",
        ["NU"] = "NIUE",
        ["NZ"] = "NEW_ZEALAND",
        ["OM"] = "OMAN",
        ["PA"] = "PANAMA",
        ["PE"] = "PERU",
        ["PF"] = "FRENCH_POLYNESIA",
        ["PG"] = "PAPUA_NEW_GUINEA",
        ["PH"] = "PHILIPPINES",
        ["PK"] = "PAKISTAN",
        ["PL"] = "POLAND",
        ["PM"] = "SAINT_PIERRE_AND_MIQUELON",
        ["PN"] = "PITCAIRN",
        ["PR"] = "PUERTO_RICO",
        ["PS"] = "PALESTINIAN_TERRITORIES",
        ["PT"] = "PORTUGAL",
        ["PW"] = "PALAU",
        ["PY"] = "PARAGUAY",
        ["QA"] = "QATAR",
        ["RE"] = "RÉUNION",
        ["RO"] = "ROMANIA",
        ["RS"] = "SERBIA_AND_MONTENEGRO",
        ["RU"] = "RUSSIAN_FEDERATION",
        ["RW"] = "RWANDA",
        ["SA"] = "SAUDI_ARABIA",
        ["SB"] = "SOLOMON_ISLANDS",
        ["SC"] = "SEYCHELLES",
        ["SD"] = "SUDAN",
        ["SE"] = "SWEDEN",
        ["SG"] = "SINGAPORE",
        ["SH"] = "SAINT_HELENA",
        ["SI"] = "SLOVENIA",
        ["SJ"] = "SVALBARD_AND_JAN_MAYEN",
        ["SK"] = "SLOVAKIA",
        ["SL"] = "SIERRA_LEONE",
        ["SM"] = "SAN_MARINO",
        ["SN"] = "SENEGAL",
        ["SO"] = "SOMALIA",
        ["SR"] = "SURINAME",
        ["ST"] = "SAO_TOME_AND_PRINCIPE",
        ["SV"] = "EL_SALVADOR",
        ["SX"] = "NETHERLANDS_ANTILLES",
        ["SY"] = "SYRIAN_ARAB_REPUBLIC",
        ["SZ"] = "SWAZILAND",
        ["TC"] = "TURKS_AND_CAICOS_ISLANDS",
        ["TD"] = "CHAD",
        ["TF"] = "FRENCH_SOUTHERN_TERRITORIES",
        ["TG"] = "TOGO",
        ["TH"] = "THAILAND",
        ["TJ"] = "TAJIKISTAN",
        ["TK"] = "TOKELAU",
        ["TL"] = "TIMOR_LESTE",
        ["TM"] = "TURKMENISTAN",
        ["TN"] = "TUNISIA",
        ["TO"] = "TONGA",
        ["TR"] = "TURKIYE",
        ["TT"] = "TRINIDAD_AND_TOBAGO",
        ["TV"] = "TUVALU",
        ["TW"] = "TAIWAN",
        ["TZ"] = "TANZANIA",
        ["UA"] = "UKRAINE",
        ["UG"] = "UGANDA",
        ["UM"] = "UNITED_STATES_MINOR_OUTLYING_ISLANDS",
        ["US"] = "UNITED_STATES",
        ["UY"] = "URUGUAY",
        ["UZ"] = "UZBEKISTAN",
        ["VA"] = "VATICAN_CITY",
        ["VC"] = "SAINT_VINCENT_AND_THE_GRENADINES",
        ["VE"] = "VENEZUELA",
        ["VG"] = "VIRGIN_ISLANDS_BRITISH",
        ["VI"] = "VIRGIN_ISLANDS_US",
        ["VN"] = "VIET_NAM",
        ["VU"] = "VANUATU",
        ["WF"] = "WALLIS_AND_FUTUNA",
        ["WS"] = "SAMOA",
        ["XC"] = "KUZEY_KIBRIS_TURK_CUMHURIYETI",
        ["XK"] = "REPUBLIC_OF_KOSOVO",
        ["YE"] = "YEMEN",
        ["YT"] = "MAYOTTE",
        ["ZA"] = "SOUTH_AFRICA",
        ["ZM"] = "ZAMBIA",
        ["ZW"] = "ZIMBABWE",
    }.ToFrozenDictionary(StringComparer.Ordinal);
}
