/*
 * Maps an inclusive range of pipe diameters to one manhole diameter.
 */
namespace QuareRio.SELNOVEL.Services
{
    public sealed class SizingRule
    {
        public double PipeDiameterFrom { get; set; }
        public double PipeDiameterTo { get; set; }
        public double ManholeDiameter { get; set; }

        /// <summary>
        /// Returns an independent copy, so a caller's edits leave the original rule unchanged.
        /// </summary>
        public SizingRule Clone()
        {
            return new SizingRule
            {
                PipeDiameterFrom = PipeDiameterFrom,
                PipeDiameterTo = PipeDiameterTo,
                ManholeDiameter = ManholeDiameter,
            };
        }

        public bool Contains(double pipeDiameterMm)
        {
            // Both ends are inclusive: with a range of 200 to 600, both 200 and 600 match.
            return pipeDiameterMm >= PipeDiameterFrom && pipeDiameterMm <= PipeDiameterTo;
        }

        public override string ToString()
        {
            // Prints, for example, "200-600 mm -> 1200 mm", with up to three decimals and no
            // trailing zeros.
            return $"{PipeDiameterFrom:0.###}-{PipeDiameterTo:0.###} mm -> {ManholeDiameter:0.###} mm";
        }
    }
}
