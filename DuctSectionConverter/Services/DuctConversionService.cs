using DuctSectionConverter.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuctSectionConverter.Services
{
    public static class DuctConversionService
    {
        /// <summary>
        /// A pair counts as equal-area when its area is within 5% of the base area. 500×400 =
        /// 200,000 mm² and 630×320 = 201,600 mm² differ by 0.8%.
        /// </summary>
        public const double AreaTolerance = 0.05;

        /// <summary>
        /// Long side over short side at most 4, the usual limit for rectangular ducts. This keeps
        /// pairs such as 1000×200 out of the list.
        /// </summary>
        public const double MaxAspectRatio = 4.0;

        /// <summary>
        /// Width × height pairs taken from the standard sizes (mm), both orientations, whose area
        /// is within AreaTolerance of widthMm × heightMm, nearest area first. The original pair is
        /// left out.
        /// </summary>
        public static IEnumerable<ConversionResult> FindConversions(int widthMm, int heightMm, int[] sizes)
        {
            double baseArea = widthMm * (double)heightMm;
            if (baseArea <= 0 || sizes == null) return Enumerable.Empty<ConversionResult>();

            var distinct = sizes.Where(s => s > 0).Distinct().OrderBy(s => s).ToList();
            var results = new List<(ConversionResult Result, double Diff)>();
            foreach (int w in distinct)
            {
                foreach (int h in distinct)
                {
                    if (w == widthMm && h == heightMm) continue;
                    if (Math.Max(w, h) > MaxAspectRatio * Math.Min(w, h)) continue;
                    double diff = Math.Abs(w * (double)h - baseArea) / baseArea;
                    if (diff > AreaTolerance) continue;
                    results.Add((new ConversionResult { Width = w, Height = h }, diff));
                }
            }

            // Equal differences keep the wider pair first.
            return results
                .OrderBy(r => r.Diff)
                .ThenByDescending(r => r.Result.Width)
                .Select(r => r.Result)
                .ToList();
        }

        /// <summary>
        /// The other side (mm) of a rectangle of the given area, rounded to whole mm. 0 when the
        /// side or the area is not positive.
        /// </summary>
        public static int CalcOtherSide(double areaMm2, int sideMm)
        {
            if (sideMm <= 0 || areaMm2 <= 0) return 0;
            return (int)Math.Round(areaMm2 / sideMm);
        }
    }
}
