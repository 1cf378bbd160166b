using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace QuareRio.SELNOVEL.Services
{
    /// <summary>
    /// Finds catalog part sizes by the diameter written in each PartSize name, since sizes are
    /// matched by name text rather than by a stored diameter property.
    /// </summary>
    public static class PartLookup
    {
        // matches "1180 Dia", "300 dia", "1,180 Dia" etc. Commas are
        // treated as thousands separators ("1,180 Dia" => 1180) and are
        // stripped before parsing.
        private static readonly Regex StructureDiaRegex = new Regex(
            @"([\d,]+)\s*dia",
            RegexOptions.IgnoreCase);

        // matches "450mm", "300 mm", "300.5 mm". Pipe sizes may carry
        // a decimal point so we accept both comma and dot here too.
        private static readonly Regex PipeDiaRegex = new Regex(
            @"(\d+(?:[.,]\d+)?)\s*mm",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the Parts Lists available in the current document.
        /// </summary>
        public static List<PartsListInfo> GetAvailablePartsLists(
            Transaction tr, CivilDocument civDoc)
        {
            var result = new List<PartsListInfo>();

            // Entries that do not open as a PartsList are skipped, so the result can be shorter
            // than the set, and it is empty when the document has no Parts Lists.
            foreach (ObjectId id in civDoc.Styles.PartsListSet.ToObjectIds())
            {
                var pl = tr.GetObject(id, OpenMode.ForRead) as PartsList;
                if (pl == null) continue;

                result.Add(new PartsListInfo { Id = id, Name = pl.Name });
            }

            return result;
        }

        /// <summary>
        /// Returns all PartFamilyInfo in a Parts List matching a Domain.
        /// </summary>
        public static List<PartFamilyInfo> GetPartFamilies(
            Transaction tr, ObjectId partsListId, DomainType domain)
        {
            var result = new List<PartFamilyInfo>();

            // A wrong or stale id yields an empty list instead of an exception, and callers then
            // see "no families" and nothing more.
            var pl = tr.GetObject(partsListId, OpenMode.ForRead) as PartsList;
            if (pl == null) return result;

            foreach (ObjectId famId in pl.GetPartFamilyIdsByDomain(domain))
            {
                var fam = tr.GetObject(famId, OpenMode.ForRead) as PartFamily;
                if (fam == null) continue;

                result.Add(new PartFamilyInfo
                {
                    Id = famId,
                    // PartFamily inherits Name from DBObject.
                    Name = fam.Name ?? fam.Description
                });
            }

            return result;
        }

        /// <summary>
        /// Returns all PartSize ObjectIds in a given PartFamily.
        /// Uses PartFamily.PartSizeCount and the indexer size[i].
        /// </summary>
        public static List<ObjectId> GetPartSizeIds(Transaction tr, ObjectId familyId)
        {
            var result = new List<ObjectId>();

            var fam = tr.GetObject(familyId, OpenMode.ForRead) as PartFamily;
            if (fam == null) return result;

            // Sizes are returned in catalog index order, and that order decides which size wins
            // when several names parse to the same diameter.
            for (int i = 0; i < fam.PartSizeCount; i++)
            {
                result.Add(fam[i]);
            }

            return result;
        }

        /// <summary>
        /// Extracts the catalog size (mm) from a PartSize name using
        /// family-aware regex. Pipe names use "450mm" / "300 mm";
        /// structure names use "1180 Dia" / "900 Dia".
        ///
        /// Returns null if no supported size pattern is found.
        /// </summary>
        public static double? ExtractDiameterMm(string partSizeName, bool isPipe)
        {
            if (string.IsNullOrEmpty(partSizeName))
                return null;

            // The pipe and structure patterns are not interchangeable: a pipe name like "450mm"
            // never matches the "dia" pattern, so the isPipe flag must agree with the domain being
            // searched.
            var m = isPipe
                ? PipeDiaRegex.Match(partSizeName)
                : StructureDiaRegex.Match(partSizeName);

            if (!m.Success)
                return null;

            // A structure name's comma separates thousands and is stripped; a pipe name's comma is
            // its decimal separator. Locale-independent.
            string raw = isPipe ? m.Groups[1].Value.Replace(',', '.') : m.Groups[1].Value.Replace(",", "");

            // Only the first match in the name is used; with NumberStyles.Any and the invariant
            // culture, a value such as "1180" always parses the same way whatever the machine
            // locale.
            if (double.TryParse(raw,
                                NumberStyles.Any,
                                CultureInfo.InvariantCulture,
                                out double val))
            {
                return val;
            }

            return null;
        }

        /// <summary>
        /// Mutable result holder for FindSizeAcrossFamilies.
        /// </summary>
        public class SizeMatch
        {
            public ObjectId FamilyId;
            public ObjectId SizeId;
            public string   FamilyName;
            public string   SizeName;
        }

        /// <summary>
        /// Like FindPartSizeIdByDiameter but iterates EVERY family in the
        /// Parts List rather than a single chosen one.
        ///
        /// Returns null if nothing is found anywhere.
        ///
        /// Diagnostic: also collects all (family.Name :: size.Name) strings
        /// into <paramref name="allSizeNamesSeen"/> so the caller can report
        /// them on failure.
        /// </summary>
        public static SizeMatch FindSizeAcrossFamilies(
            Transaction tr, ObjectId partsListId,
            DomainType domain, double targetDiameterMm,
            out List<string> allSizeNamesSeen)
        {
            // Only the Pipe domain uses the "mm" pattern, and every other domain is read with the
            // structure "dia" pattern.
            bool isPipe = (domain == DomainType.Pipe);
            allSizeNamesSeen = new List<string>();

            foreach (var fam in GetPartFamilies(tr, partsListId, domain))
            {
                foreach (ObjectId sizeId in GetPartSizeIds(tr, fam.Id))
                {
                    var sz = tr.GetObject(sizeId, OpenMode.ForRead) as PartSize;
                    if (sz == null) continue;

                    // Every size that opens is recorded before it is tested, so on a miss the
                    // caller gets the full catalog, but after a hit the list holds only the sizes
                    // seen up to the match.
                    allSizeNamesSeen.Add(fam.Name + " :: " + sz.Name);

                    double? d = ExtractDiameterMm(sz.Name, isPipe);
                    // The tolerance below 0.5 mm accepts rounding, so a target of 450 matches
                    // names parsing to 449.6 through 450.4, and the first match found in family
                    // order and then size order wins.
                    if (d.HasValue && Math.Abs(d.Value - targetDiameterMm) < 0.5)
                    {
                        return new SizeMatch
                        {
                            FamilyId   = fam.Id,
                            SizeId     = sizeId,
                            FamilyName = fam.Name,
                            SizeName   = sz.Name,
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Single-family lookup. Returns ObjectId.Null if no match.
        /// </summary>
        public static ObjectId FindPartSizeIdByDiameter(
            Transaction tr, ObjectId familyId,
            double targetDiameterMm, bool isPipe,
            out List<string> availableNames)
        {
            availableNames = new List<string>();

            // Same matching rule as FindSizeAcrossFamilies, but only within one family.
            foreach (ObjectId sizeId in GetPartSizeIds(tr, familyId))
            {
                var sz = tr.GetObject(sizeId, OpenMode.ForRead) as PartSize;
                if (sz == null) continue;

                // On a miss this holds every size name in the family; on a hit it holds only the
                // names up to and including the match.
                availableNames.Add(sz.Name);

                double? d = ExtractDiameterMm(sz.Name, isPipe);
                if (d.HasValue && Math.Abs(d.Value - targetDiameterMm) < 0.5)
                {
                    return sizeId;
                }
            }

            return ObjectId.Null;
        }
    }
}
