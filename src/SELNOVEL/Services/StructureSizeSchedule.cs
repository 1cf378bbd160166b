/*
 * Picks a manhole diameter for a connected pipe diameter by scanning an ordered list of range
 * rules. The lists for NWC and MODON are built in, and the list for Custom is taken from
 * CustomStandardStore. A diameter that no rule covers raises an error naming the configured
 * ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuareRio.SELNOVEL.Services
{
    /// <summary>
    /// Resolves the structure/manhole diameter from the spec standard.
    ///
    /// The rule is: pipe diameter -> lookup table -> manhole/structure diameter.
    /// </summary>
    public static class StructureSizeSchedule
    {
        /// <summary>
        /// Two ranges touch at 1500, where the earlier rule wins: 1500 mm gives 2500, not 4000.
        /// </summary>
        private static readonly IReadOnlyList<SizingRule> NwcRules = new List<SizingRule>
        {
            Rule(200, 600, 1200),
            Rule(700, 900, 2000),
            Rule(1000, 1500, 2500),
            Rule(1500, 2000, 4000),
        };

        private static readonly IReadOnlyList<SizingRule> ModonRules = new List<SizingRule>
        {
            Rule(200, 600, 1200),
            Rule(700, 900, 1500),
            Rule(1000, 1500, 2000),
        };

        public static IReadOnlyList<SizingRule> GetRules(SpecStandard standard)
        {
            IEnumerable<SizingRule> rules;
            switch (standard)
            {
                case SpecStandard.NWC: rules = NwcRules; break;
                case SpecStandard.MODON: rules = ModonRules; break;
                case SpecStandard.Custom: rules = CustomStandardStore.Rules; break;
                default: throw new ArgumentOutOfRangeException(nameof(standard));
            }
            // Cloning each rule keeps callers from altering the static tables, and for Custom it
            // takes a copy of the store's rules as they are at the time of the call.
            return rules.Select(r => r.Clone()).ToList().AsReadOnly();
        }

        public static double GetTargetStructureDiameterMm(SpecStandard standard, double maxConnectedPipeDiaMm)
        {
            // NaN, infinity, zero and negative values are rejected before the lookup.
            if (double.IsNaN(maxConnectedPipeDiaMm) ||
                double.IsInfinity(maxConnectedPipeDiaMm) ||
                maxConnectedPipeDiaMm <= 0)
            {
                throw new InvalidOperationException(
                    $"Invalid connected pipe diameter: {maxConnectedPipeDiaMm} mm.");
            }

            // The first matching rule wins, and a diameter in a gap, such as 650 under NWC or 1600
            // under MODON, matches nothing and falls through to the error.
            var rule = GetRules(standard).FirstOrDefault(r => r.Contains(maxConnectedPipeDiaMm));
            if (rule != null)
            {
                return rule.ManholeDiameter;
            }

            // The error lists every configured range, so NWC gives "200-600, 700-900, 1000-1500,
            // 1500-2000".
            string ranges = string.Join(", ",
                GetRules(standard).Select(r =>
                    $"{r.PipeDiameterFrom:0.###}-{r.PipeDiameterTo:0.###}"));

            throw new InvalidOperationException(
                $"Pipe diameter {maxConnectedPipeDiaMm:0.###} mm is not covered by the {standard} manhole sizing standard. " +
                $"Configured ranges: {ranges}. Update the input or select/edit an appropriate standard.");
        }

        private static SizingRule Rule(double from, double to, double manhole)
        {
            return new SizingRule
            {
                PipeDiameterFrom = from,
                PipeDiameterTo = to,
                ManholeDiameter = manhole,
            };
        }
    }
}
