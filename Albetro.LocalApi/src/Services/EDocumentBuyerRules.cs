using System.Net.Mail;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

/// <summary>
/// A checked invoice buyer: trimmed, blanks turned into null. A ten-digit tax number (VKN) is a
/// company, an eleven-digit one (TCKN) a person.
/// </summary>
public sealed record EDocumentBuyerData(
    string TaxId,
    string Name,
    string? FamilyName,
    string? TaxOffice,
    string? AddressLine,
    string? District,
    string? City,
    string? Email)
{
    public bool IsCompany => TaxId.Length == 10;
}

/// <summary>
/// Turkish tax numbers: the company VKN (10 digits) and the personal TCKN (11 digits), each with
/// its check digits. 11111111111 stands for a person who gives no identity number.
/// </summary>
public static class EDocumentTaxIds
{
    public const string UnknownPerson = "11111111111";

    public static bool IsValid(string? taxId) =>
        taxId is not null && taxId.All(char.IsAsciiDigit)
        && (taxId == UnknownPerson || (taxId.Length == 10 && IsValidVkn(taxId)) || (taxId.Length == 11 && IsValidTckn(taxId)));

    /// <summary>
    /// Keeps the first two and last two digits, for example "1234567890" gives "12******90"; the
    /// length is kept, so a masked VKN still tells a company apart.
    /// </summary>
    public static string Mask(string taxId) =>
        taxId.Length <= 4 ? taxId : taxId[..2] + new string('*', taxId.Length - 4) + taxId[^2..];

    private static bool IsValidVkn(string vkn)
    {
        var sum = 0;
        for (var i = 0; i < 9; i++)
        {
            var t = (vkn[i] - '0' + 9 - i) % 10;
            // t * 2^(9-i) is divisible by 9 only for t 0 or 9; a 9 counts as 9, not 0.
            sum += t == 9 ? 9 : t * (1 << (9 - i)) % 9;
        }
        return (10 - sum % 10) % 10 == vkn[9] - '0';
    }

    private static bool IsValidTckn(string tckn)
    {
        if (tckn[0] == '0')
            return false;
        var d = tckn.Select(c => c - '0').ToArray();
        var odd = d[0] + d[2] + d[4] + d[6] + d[8];
        var even = d[1] + d[3] + d[5] + d[7];
        var tenth = ((odd * 7 - even) % 10 + 10) % 10;
        return tenth == d[9] && d.Take(10).Sum() % 10 == d[10];
    }
}

/// <summary>
/// Reads the buyer of an e-invoice request: the buyer, or the first field that fails with its
/// message, never both.
/// </summary>
public static class EDocumentBuyerRules
{
    public static (EDocumentBuyerData? Buyer, string? Field, string? Message) Read(EDocumentBuyerInput? input)
    {
        if (input is null)
            return (null, "buyer", "Alıcı bilgileri zorunludur.");

        var taxId = Clean(input.TaxId) ?? string.Empty;
        if (!EDocumentTaxIds.IsValid(taxId))
            return (null, "taxId", "VKN 10, TCKN 11 haneli ve geçerli olmalı; T.C. kimlik numarasını vermeyen kişi için 11111111111 yazılır.");
        var company = taxId.Length == 10;

        var name = Clean(input.Name);
        if (name is null)
            return (null, "name", company ? "Şirket unvanı zorunludur." : "Alıcının adı zorunludur.");
        if (name.Length > 200)
            return (null, "name", "Ad en fazla 200 karakter olabilir.");

        // A company has no family name; a person named by an identity number must have one.
        var familyName = company ? null : Clean(input.FamilyName);
        if (!company && familyName is null && taxId != EDocumentTaxIds.UnknownPerson)
            return (null, "familyName", "Alıcının soyadı zorunludur.");
        if (familyName is { Length: > 100 })
            return (null, "familyName", "Soyadı en fazla 100 karakter olabilir.");

        var taxOffice = Clean(input.TaxOffice);
        if (taxOffice is { Length: > 100 })
            return (null, "taxOffice", "Vergi dairesi en fazla 100 karakter olabilir.");
        var addressLine = Clean(input.AddressLine);
        if (addressLine is { Length: > 250 })
            return (null, "addressLine", "Adres en fazla 250 karakter olabilir.");
        var district = Clean(input.District);
        if (district is { Length: > 100 })
            return (null, "district", "İlçe en fazla 100 karakter olabilir.");
        var city = Clean(input.City);
        if (city is { Length: > 100 })
            return (null, "city", "İl en fazla 100 karakter olabilir.");
        var email = Clean(input.Email);
        if (email is not null && (email.Length > 254 || !MailAddress.TryCreate(email, out var parsed) || parsed.Address != email))
            return (null, "email", "E-posta adresi geçersiz.");

        return (new EDocumentBuyerData(taxId, name, familyName, taxOffice, addressLine, district, city, email), null, null);
    }

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
