namespace Accesso.OnSitePayments.Contracts.Payment
{
    // Decimal conversions for the generated DecimalValue message (amount = Units + Nanos / 1e9).
    public partial class DecimalValue
    {
        public static implicit operator decimal(DecimalValue v) => v == null ? 0m : v.Units + v.Nanos / 1_000_000_000m;

        public static implicit operator DecimalValue(decimal d)
        {
            var units = decimal.ToInt64(decimal.Truncate(d));
            return new DecimalValue { Units = units, Nanos = decimal.ToInt32((d - units) * 1_000_000_000m) };
        }
    }
}
