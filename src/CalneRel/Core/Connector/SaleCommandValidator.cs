/*
 * Validates a SALE command against reference unit and category codes, collecting every problem as
 * a ValidationError with a code and field path instead of stopping at the first. Validate checks
 * the header fields, walks the lines while summing their parsed totals, walks the payments while
 * summing their amounts, and then reconciles both sums with the parsed totalGross at cent
 * precision. Every numeric field goes through ParseNumber, which is driven by a NumberRules record
 * giving the field's required flag, sign rule, maximum scale and error codes. Only a null command
 * or an unusable snapshot ends validation early, with a single error.
 */
using System.Globalization;

namespace CalneRel.Core.Connector;

/// <summary>
/// A SALE command is validated deterministically against a reference snapshot
/// (<see cref="ReferenceDataSnapshot"/>) before acceptance. Pure, no IO; no printing.
///
/// It BLOCKS (never silently repairs/guesses): missing/unknown unit or category, an invalid VAT
/// code (A/C/D/E; anything else = unknown), payment totals not reconciling the VAT-inclusive
/// total, quantity ≤ 0, unit price ≤ 0, a negative discount, or missing line identity/product
/// identity.
/// </summary>
public sealed class SaleCommandValidator
{
    /// <summary>
    /// The snapshot is stored as given and rechecked for null and IsUsable on every Validate call,
    /// so a validator built without one fails each command with REFERENCE_DATA_UNAVAILABLE instead
    /// of throwing.
    /// </summary>
    private readonly ReferenceDataSnapshot _reference;

    public SaleCommandValidator(ReferenceDataSnapshot referenceData)
    {
        _reference = referenceData;
    }

    public ValidationResult Validate(SaleCommandV1? command)
    {
        if (command is null) return Fail("COMMAND_NULL", "No command supplied.");
        // Both early exits return exactly one error with a null path and skip all other checks.
        if (_reference is null || !_reference.IsUsable)
            return Fail("REFERENCE_DATA_UNAVAILABLE",
                "Reference data (versioned unit/category codes) is not loaded; cannot validate. Fix configuration.");

        var errors = new List<ValidationError>();

        // Exact ordinal match, so "1.00" or " 1.0" are rejected.
        if (!string.Equals(command.SchemaVersion, "1.0", StringComparison.Ordinal))
            errors.Add(new ValidationError("SCHEMA_VERSION_UNSUPPORTED", "schemaVersion must be \"1.0\".", "schemaVersion"));

        // messageId — canonical UUID (parseable, non-zero) so it is safe as a trusted key.
        if (IsBlank(command.MessageId))
            errors.Add(new ValidationError("MESSAGE_ID_MISSING", "messageId is required.", "messageId"));
        else if (!Guid.TryParseExact(command.MessageId.Trim(), "D", out var messageGuid) || messageGuid == Guid.Empty)
            errors.Add(new ValidationError("MESSAGE_ID_INVALID", "messageId must be a canonical hyphenated, non-zero UUID.", "messageId"));

        // createdAt — ISO-8601 with an explicit UTC offset.
        if (IsBlank(command.CreatedAt))
            errors.Add(new ValidationError("CREATED_AT_MISSING", "createdAt is required.", "createdAt"));
        else if (!IsIso8601Utc(command.CreatedAt))
            errors.Add(new ValidationError("CREATED_AT_INVALID", "createdAt must be an ISO-8601 UTC timestamp (…Z).", "createdAt"));

        // Trimmed and upper-cased before the comparison, so " sale " passes, while the error
        // message quotes the raw value.
        var operation = command.Operation?.Trim().ToUpperInvariant();
        if (IsBlank(operation))
            errors.Add(new ValidationError("OPERATION_MISSING", "operation is required.", "operation"));
        else if (!string.Equals(operation, "SALE", StringComparison.Ordinal))
            errors.Add(new ValidationError("OPERATION_UNSUPPORTED", $"operation '{command.Operation}' is not valid for a SALE command (expected SALE).", "operation"));

        // Set membership is tested on the trimmed, upper-cased currency.
        if (IsBlank(command.Currency))
            errors.Add(new ValidationError("CURRENCY_MISSING", "currency is required.", "currency"));
        else if (!ConnectorContract.Currencies.Contains(command.Currency.Trim().ToUpperInvariant()))
            errors.Add(new ValidationError("CURRENCY_UNSUPPORTED", $"currency '{command.Currency}' is not supported in v1 (EUR only).", "currency"));

        // catalogPolicy and resultMode are optional: a blank value passes, and only a non-blank
        // value missing from its set adds an error.
        if (!IsBlank(command.CatalogPolicy)
            && !ConnectorContract.CatalogPolicies.Contains(command.CatalogPolicy.Trim().ToUpperInvariant()))
            errors.Add(new ValidationError("CATALOG_POLICY_UNKNOWN", $"catalogPolicy '{command.CatalogPolicy}' is not a known policy.", "catalogPolicy"));

        if (!IsBlank(command.ResultMode)
            && !ConnectorContract.ResultModes.Contains(command.ResultMode.Trim().ToUpperInvariant()))
            errors.Add(new ValidationError("RESULT_MODE_UNKNOWN", $"resultMode '{command.ResultMode}' is not a known mode.", "resultMode"));

        // A null Source or Operator makes every null-conditional read null, which IsBlank treats
        // as blank, so each of its fields reports its own missing error.
        if (IsBlank(command.Source?.System))
            errors.Add(new ValidationError("SOURCE_SYSTEM_MISSING", "source.system is required.", "source.system"));
        if (IsBlank(command.Source?.InstanceId))
            errors.Add(new ValidationError("SOURCE_INSTANCE_MISSING", "source.instanceId is required.", "source.instanceId"));
        if (IsBlank(command.Source?.DocumentId))
            errors.Add(new ValidationError("SOURCE_DOCUMENT_MISSING", "source.documentId is required.", "source.documentId"));

        if (IsBlank(command.Operator?.Id))
            errors.Add(new ValidationError("OPERATOR_ID_MISSING", "operator.id is required.", "operator.id"));
        if (IsBlank(command.Operator?.DisplayName))
            errors.Add(new ValidationError("OPERATOR_NAME_MISSING", "operator.displayName is required.", "operator.displayName"));

        // linesTotal sums only line totals that parsed and met their rules; anyLineTotal records
        // whether any did, so the totalGross reconciliation is skipped rather than comparing
        // against zero.
        decimal linesTotal = 0m;
        bool anyLineTotal = false;
        if (command.Lines is null || command.Lines.Count == 0)
        {
            errors.Add(new ValidationError("LINES_EMPTY", "at least one line is required.", "lines"));
        }
        else
        {
            // Ids are compared ordinally after CanonicalEncoding.Text; the first occurrence is
            // accepted and each later match is flagged as a duplicate.
            var seenLineIds = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < command.Lines.Count; i++)
            {
                // A null entry is not rejected on its own; the null-conditional reads turn it into
                // the individual missing-field errors for lineId, name, identity, taxCode, unit,
                // category, price, quantity and line total.
                var line = command.Lines[i];
                var path = $"lines[{i}]";

                if (IsBlank(line?.LineId))
                    errors.Add(new ValidationError("LINE_ID_MISSING", "line identity (lineId) is required.", $"{path}.lineId"));
                else if (!seenLineIds.Add(CanonicalEncoding.Text(line!.LineId)))
                    errors.Add(new ValidationError("LINE_ID_DUPLICATE", $"lineId '{line.LineId}' is duplicated within the command.", $"{path}.lineId"));

                if (IsBlank(line?.Name))
                    errors.Add(new ValidationError("LINE_NAME_MISSING", "line name is required (printable snapshot).", $"{path}.name"));

                // At least one stable identity: externalId (catalog provenance) or code.
                if (IsBlank(line?.ExternalId) && IsBlank(line?.Code))
                    errors.Add(new ValidationError("LINE_PRODUCT_IDENTITY_MISSING", "a stable product identity (externalId or code) is required.", path));

                var taxCode = line?.TaxCode?.Trim().ToUpperInvariant();
                if (IsBlank(taxCode))
                    errors.Add(new ValidationError("VAT_MISSING", "taxCode is required.", $"{path}.taxCode"));
                else if (!ConnectorContract.VatCodes.Contains(taxCode))
                    errors.Add(new ValidationError("VAT_UNKNOWN", $"taxCode '{line!.TaxCode}' is not A/C/D/E.", $"{path}.taxCode"));

                // Unit and category go to the snapshot untrimmed, so any case or whitespace
                // tolerance is left to HasUnit and HasCategory.
                if (IsBlank(line?.Unit))
                    errors.Add(new ValidationError("UNIT_MISSING", "unit is required.", $"{path}.unit"));
                else if (!_reference.HasUnit(line!.Unit))
                    errors.Add(new ValidationError("UNIT_UNKNOWN", $"unit '{line.Unit}' is not a known unit code.", $"{path}.unit"));

                if (IsBlank(line?.Category))
                    errors.Add(new ValidationError("CATEGORY_MISSING", "category is required.", $"{path}.category"));
                else if (!_reference.HasCategory(line!.Category))
                    errors.Add(new ValidationError("CATEGORY_UNKNOWN", $"category '{line.Category}' is not a known category code.", $"{path}.category"));

                // Each ParseNumber call has already recorded its error when it returns null, which
                // happens for a blank, malformed or rule-breaking value.
                var price = ParseNumber(line?.UnitPriceGross, errors, $"{path}.unitPriceGross", PriceRules);
                var qty = ParseNumber(line?.Quantity, errors, $"{path}.quantity", QtyRules);
                // A blank, malformed or negative discount becomes 0 here; in the last two cases
                // the error is already recorded, so the command still fails.
                var discount = ParseNumber(line?.DiscountGross, errors, $"{path}.discountGross", DiscountRules) ?? 0m;
                var lineTotal = ParseNumber(line?.LineTotalGross, errors, $"{path}.lineTotalGross", LineTotalRules);

                if (lineTotal is not null)
                {
                    // The line total joins the sum even if the per-line check below fails, so one
                    // bad line can also cause a total mismatch.
                    anyLineTotal = true;
                    linesTotal += lineTotal.Value;
                    // Per-line arithmetic consistency when price and quantity parsed cleanly.
                    if (price is not null && qty is not null)
                    {
                        // Runs only when price and quantity both passed their rules. Example:
                        // 1.2345 × 3 − 0.50 = 3.2035, which rounds to 3.20; a submitted 3.20
                        // matches and 3.21 adds LINE_TOTAL_MISMATCH.
                        var expected = FiscalMath.RoundCents(price.Value * qty.Value - discount);
                        if (FiscalMath.RoundCents(lineTotal.Value) != expected)
                            errors.Add(new ValidationError("LINE_TOTAL_MISMATCH",
                                $"lineTotalGross {lineTotal.Value} ≠ unitPriceGross×quantity−discount ({expected}).",
                                $"{path}.lineTotalGross"));
                    }
                }
            }
        }

        decimal paymentsTotal = 0m;
        bool anyPayment = false;
        // Payments follow the same pattern: paymentsTotal and anyPayment cover only amounts that
        // passed AmountRules.
        if (command.Payments is null || command.Payments.Count == 0)
        {
            errors.Add(new ValidationError("PAYMENTS_EMPTY", "at least one payment is required.", "payments"));
        }
        else
        {
            for (var i = 0; i < command.Payments.Count; i++)
            {
                var payment = command.Payments[i];
                var path = $"payments[{i}]";
                // The method is trimmed and upper-cased before the lookup, but the error message
                // quotes the raw value.
                var method = payment?.Method?.Trim().ToUpperInvariant();
                if (IsBlank(method))
                    errors.Add(new ValidationError("PAYMENT_METHOD_MISSING", "payment method is required.", $"{path}.method"));
                else if (!ConnectorContract.PaymentMethods.Contains(method))
                    errors.Add(new ValidationError("PAYMENT_METHOD_UNKNOWN", $"payment method '{payment!.Method}' is not a known method.", $"{path}.method"));

                var amount = ParseNumber(payment?.Amount, errors, $"{path}.amount", AmountRules);
                if (amount is not null)
                {
                    paymentsTotal += amount.Value;
                    anyPayment = true;
                }
            }
        }

        var total = ParseNumber(command.TotalGross, errors, "totalGross", TotalRules);
        if (total is not null)
        {
            var totalRounded = FiscalMath.RoundCents(total.Value);
            if (anyLineTotal && FiscalMath.RoundCents(linesTotal) != totalRounded)
                errors.Add(new ValidationError("TOTAL_LINES_MISMATCH",
                    $"sum of lineTotalGross ({FiscalMath.RoundCents(linesTotal)}) ≠ totalGross ({totalRounded}).",
                    "totalGross"));
            if (anyPayment && FiscalMath.RoundCents(paymentsTotal) != totalRounded)
                errors.Add(new ValidationError("TOTAL_PAYMENTS_MISMATCH",
                    $"sum of payments ({FiscalMath.RoundCents(paymentsTotal)}) ≠ totalGross ({totalRounded}).",
                    "payments"));
        }

        return errors.Count == 0 ? ValidationResult.Ok() : ValidationResult.Fail(errors);
    }

    /// <summary>
    /// Parse a decimal-string money/quantity field strictly (InvariantCulture, '.' separator;
    /// a locale ','-decimal string is REJECTED here, not normalized), enforcing
    /// required/sign/precision rules. Never throws on hostile input.
    /// </summary>
    private static decimal? ParseNumber(string? raw, List<ValidationError> errors, string path, NumberRules r)
    {
        // A blank value is an error only when Required; an optional blank returns null silently,
        // which is why DiscountRules never uses its empty MissingCode.
        if (IsBlank(raw))
        {
            if (r.Required) errors.Add(new ValidationError(r.MissingCode, $"{Leaf(path)} is required.", path));
            return null;
        }

        // Only a leading sign and a decimal point are allowed after trimming, so "1,000.00", "1e3"
        // and out-of-range values fail the parse and are reported as malformed.
        if (!TryDecimal(raw, out var value))
        {
            errors.Add(new ValidationError(r.MalformedCode, $"{Leaf(path)} is not a valid decimal.", path));
            return null;
        }

        // All three rules are checked, so one value can add both a sign and a precision error; any
        // failure yields null.
        var valid = true;
        if (r.MustBePositive && value <= 0m)
        {
            errors.Add(new ValidationError(r.SignCode, $"{Leaf(path)} must be greater than zero.", path));
            valid = false;
        }
        if (!r.MustBePositive && value < 0m)
        {
            errors.Add(new ValidationError(r.SignCode, $"{Leaf(path)} cannot be negative.", path));
            valid = false;
        }
        // Rounding to MaxScale changes a value only when it has more significant decimals than
        // allowed, so "2.500" passes a 2-place rule and "2.505" fails.
        if (decimal.Round(value, r.MaxScale) != value)
        {
            errors.Add(new ValidationError(r.PrecisionCode, $"{Leaf(path)} exceeds {r.MaxScale} decimal places.", path));
            valid = false;
        }
        return valid ? value : null;
    }

    /// <summary>
    /// Parsing with the invariant culture keeps '.' as the only decimal separator on every machine.
    /// </summary>
    private static bool TryDecimal(string? raw, out decimal value) =>
        decimal.TryParse((raw ?? string.Empty).Trim(),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Accepted full ISO-8601 timestamp shapes; the offset must be UTC. Date-only
    /// ("2026-07-05") or naive-local ("2026-07-05T10:00:00") strings do NOT pass validation —
    /// a fiscal command without an explicit offset is ambiguous.
    /// </summary>
    private static readonly string[] Iso8601UtcFormats =
    {
        "yyyy-MM-dd'T'HH:mm:ss'Z'",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
        "yyyy-MM-dd'T'HH:mm:sszzz",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz",
    };

    /// <summary>
    /// The literal-'Z' formats give the parser no offset, so AssumeUniversal is what makes their
    /// offset zero; the zzz formats keep the supplied offset, so "+00:00" passes and "+02:00" fails
    /// the zero-offset check.
    /// </summary>
    private static bool IsIso8601Utc(string? s) =>
        DateTimeOffset.TryParseExact(s?.Trim(), Iso8601UtcFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var instant) && instant.Offset == TimeSpan.Zero;

    private static bool IsBlank(string? s) => string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Returns the last dotted segment for messages: "lines[0].unitPriceGross" becomes
    /// "unitPriceGross", and "totalGross" is returned unchanged.
    /// </summary>
    private static string Leaf(string path)
    {
        var dot = path.LastIndexOf('.');
        return dot < 0 ? path : path[(dot + 1)..];
    }

    /// <summary>
    /// Whole-command failures carry a null path because no single field is at fault.
    /// </summary>
    private static ValidationResult Fail(string code, string message) =>
        ValidationResult.Fail(new[] { new ValidationError(code, message, null) });

    /// <summary>
    /// A record, so one rule set per field kind can be shared by every ParseNumber call.
    /// </summary>
    private sealed record NumberRules(
        bool Required, bool MustBePositive, int MaxScale,
        string MissingCode, string MalformedCode, string SignCode, string PrecisionCode);

    /// <summary>
    /// Unit price and quantity allow four decimals; the money fields below allow two, matching the
    /// cent rounding used in the reconciliations.
    /// </summary>
    private static readonly NumberRules PriceRules = new(true, true, 4,
        "PRICE_MISSING", "PRICE_MALFORMED", "PRICE_NOT_POSITIVE", "PRICE_PRECISION");
    private static readonly NumberRules QtyRules = new(true, true, 4,
        "QUANTITY_MISSING", "QUANTITY_MALFORMED", "QUANTITY_NOT_POSITIVE", "QUANTITY_PRECISION");
    /// <summary>
    /// Discount is optional and may be zero, unlike every other numeric field, which must be
    /// greater than zero.
    /// </summary>
    private static readonly NumberRules DiscountRules = new(false, false, 2,
        string.Empty, "DISCOUNT_MALFORMED", "DISCOUNT_NEGATIVE", "DISCOUNT_PRECISION");
    private static readonly NumberRules LineTotalRules = new(true, true, 2,
        "LINE_TOTAL_MISSING", "LINE_TOTAL_MALFORMED", "LINE_TOTAL_NOT_POSITIVE", "LINE_TOTAL_PRECISION");
    private static readonly NumberRules AmountRules = new(true, true, 2,
        "PAYMENT_AMOUNT_MISSING", "PAYMENT_AMOUNT_MALFORMED", "PAYMENT_AMOUNT_NOT_POSITIVE", "PAYMENT_AMOUNT_PRECISION");
    private static readonly NumberRules TotalRules = new(true, true, 2,
        "TOTAL_MISSING", "TOTAL_MALFORMED", "TOTAL_NOT_POSITIVE", "TOTAL_PRECISION");
}
