/*
 * Keeps reusable import settings as JSON. ProductImportProfile stores a ProductImportMapping as
 * settable column properties plus parse options, with From and ToMapping converting between the
 * two. ProductImportProfileStore turns the saved string into a profile list and back, and upserts
 * one profile by name; the caller saves the result under PreferencesKey.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneRel.Core.Catalog;

/// <summary>
/// A reusable product-import config (explicit column mapping + parse options).
/// Holds the complete <see cref="ProductImportMapping"/> shape;
/// <see cref="PricesAreGross"/> defaults to false.
/// </summary>
public sealed class ProductImportProfile
{
    public string Name { get; set; } = "";

    /// <summary>−1 = not mapped (every field's default, matching <see cref="ProductImportMapping.Unmapped"/>).</summary>
    public int Code { get; set; } = -1;
    /// <summary>
    /// Holds the mapping's Name column; the Name property above already holds the profile's own
    /// name.
    /// </summary>
    public int NameColumn { get; set; } = -1;
    public int Price { get; set; } = -1;
    public int Unit { get; set; } = -1;
    public int TaxCode { get; set; } = -1;
    public int TaxRate { get; set; } = -1;
    public int Category { get; set; } = -1;
    public int GoodsCategory { get; set; } = -1;

    public bool PricesAreGross { get; set; }
    public bool HasHeader { get; set; } = true;
    /// <summary>
    /// Separators are stored as one-character strings; From fills them with char.ToString.
    /// </summary>
    public string DecimalSeparator { get; set; } = ".";
    public string Delimiter { get; set; } = ",";

    /// <summary>
    /// Arguments follow the record's positional order, so NameColumn lands in the mapping's Name
    /// slot.
    /// </summary>
    public ProductImportMapping ToMapping() => new(
        Code, NameColumn, Price, Unit, TaxCode, TaxRate, Category, GoodsCategory);

    public static ProductImportProfile From(
        string name, ProductImportMapping map, bool pricesAreGross, bool hasHeader,
        char decimalSeparator, char delimiter) => new()
    {
        Name = name,
        Code = map.Code,
        NameColumn = map.Name,
        Price = map.Price,
        Unit = map.Unit,
        TaxCode = map.TaxCode,
        TaxRate = map.TaxRate,
        Category = map.Category,
        GoodsCategory = map.GoodsCategory,
        PricesAreGross = pricesAreGross,
        HasHeader = hasHeader,
        DecimalSeparator = decimalSeparator.ToString(),
        Delimiter = delimiter.ToString(),
    };
}

/// <summary>
/// Named product-import profiles (the reusable mapping configs). Pure
/// parse/serialize + upsert — the caller persists the string under
/// <see cref="PreferencesKey"/>.
/// </summary>
public static class ProductImportProfileStore
{
    public const string PreferencesKey = "product_import_profiles";

    /// <summary>
    /// With camelCase naming, NameColumn is written as "nameColumn", so saved JSON depends on these
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static IReadOnlyList<ProductImportProfile> Parse(string? json)
    {
        // Blank input means nothing is saved yet and gives an empty list.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<ProductImportProfile>();
        try
        {
            // A literal "null" document deserializes to null, so the fallback still returns an
            // empty list.
            return JsonSerializer.Deserialize<List<ProductImportProfile>>(json, Json)
                ?? new List<ProductImportProfile>();
        }
        catch (JsonException)
        {
            // Malformed JSON drops every saved profile and does not throw.
            return Array.Empty<ProductImportProfile>();
        }
    }

    public static string Serialize(IReadOnlyList<ProductImportProfile> profiles) =>
        JsonSerializer.Serialize(profiles, Json);

    /// <summary>Add or replace by Name (whitespace-trimmed, case-insensitive); blank name returns <paramref name="existing"/> unchanged.</summary>
    public static IReadOnlyList<ProductImportProfile> Upsert(
        IReadOnlyList<ProductImportProfile> existing, ProductImportProfile profile)
    {
        var name = (profile.Name ?? "").Trim();
        if (name.Length == 0) return existing;
        // Mutates the caller's profile so it is stored under the trimmed name; e.g. " default "
        // against an existing "Default" is stored as "default".
        profile.Name = name;

        var list = new List<ProductImportProfile>();
        var replaced = false;
        foreach (var p in existing)
        {
            // The list order is kept: a match is replaced in its own slot, and each matching entry
            // gets the same profile instance.
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                list.Add(profile);
                replaced = true;
            }
            else
            {
                list.Add(p);
            }
        }
        // Profiles with a new name go to the end of the list.
        if (!replaced) list.Add(profile);
        return list;
    }
}
