namespace CalneRel.Services.Sales;

/// <summary>
/// One cart line, reduced to the four numbers VAT math needs.
/// </summary>
/// <param name="GrossUnit">The unit price customers are charged, tax included.</param>
/// <param name="TaxRate">Fractional rate, e.g. 0.18m for 18%.</param>
/// <param name="LineDiscountGross">Per-line discount, expressed in gross terms.</param>
public readonly record struct PosCartLine(
    decimal GrossUnit,
    decimal Quantity,
    decimal TaxRate,
    decimal LineDiscountGross);
