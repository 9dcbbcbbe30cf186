/*
 * Pins FiscalMath's money rules with worked amounts. Cents are rounded with midpoints away from
 * zero, and a gross amount splits into net and VAT that add back exactly. Unit prices convert
 * between net and gross and back, partial refunds share a line total without losing a cent, and
 * the discount ratio is bounded at one.
 */
using CalneRel.Core;

namespace CalneRel.Tests.CoreRules;

public class FiscalMathTests
{
    [Theory]
    [InlineData("0.125", "0.13")]
    [InlineData("-0.125", "-0.13")]
    [InlineData("2.344", "2.34")]
    public void RoundCents_RoundsMidpointAwayFromZero(string value, string expected) =>
        Assert.Equal(decimal.Parse(expected), FiscalMath.RoundCents(decimal.Parse(value)));

    [Fact]
    public void NetAndVatOfGross_SplitTheGrossWithoutLosingACent()
    {
        // 10.00 at 18%: 10 / 1.18 = 8.4745… rounds to 8.47 net, and the VAT of 1.53 makes up the
        // rest of the 10.00.
        var net = FiscalMath.NetOfGross(10.00m, 0.18m);
        var vat = FiscalMath.VatOfGross(10.00m, 0.18m);

        Assert.Equal(8.47m, net);
        Assert.Equal(1.53m, vat);
        Assert.Equal(10.00m, net + vat);
        Assert.Equal(5.00m, FiscalMath.NetOfGross(5.00m, 0m));
    }

    [Fact]
    public void GrossToNetUnitPrice_KeepsEnoughPrecisionToRebuildTheGross()
    {
        // The net unit price must keep more than two decimals, or converting it back at 8% would
        // not give 1.00.
        var net = FiscalMath.GrossToNetUnitPrice(1.00m, 0.08m);

        Assert.Equal(1.00m, FiscalMath.NetToGrossUnitPrice(net, 0.08m));
        // At a zero rate the net price is the gross kept to four places: 1.23456 becomes 1.2346.
        Assert.Equal(1.2346m, FiscalMath.GrossToNetUnitPrice(1.23456m, 0m));
    }

    [Fact]
    public void ProportionalRefundGross_PartialRefundsAddUpToTheLineTotal()
    {
        // A 10.00 line of three units is refunded one unit at a time, with the third argument
        // stepping through 0, 1 and 2.
        var shares = new[]
        {
            FiscalMath.ProportionalRefundGross(10.00m, 3, 0, 1),
            FiscalMath.ProportionalRefundGross(10.00m, 3, 1, 1),
            FiscalMath.ProportionalRefundGross(10.00m, 3, 2, 1),
        };

        // 10 / 3 rounds to 3.33 each time, so one share takes the leftover cent, and the three
        // still sum to 10.00.
        Assert.Equal(new[] { 3.33m, 3.34m, 3.33m }, shares);
        Assert.Equal(10.00m, shares.Sum());
    }

    [Fact]
    public void DiscountRatio_IsCappedAtOneAndOneWithoutATotal()
    {
        Assert.Equal(0.8m, FiscalMath.DiscountRatio(100m, 80m));
        Assert.Equal(1m, FiscalMath.DiscountRatio(100m, 120m));
        // With a zero total the ratio is 1 rather than a division by zero.
        Assert.Equal(1m, FiscalMath.DiscountRatio(0m, 50m));
    }
}
