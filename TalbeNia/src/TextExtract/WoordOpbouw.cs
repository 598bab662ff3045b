using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeNia.TextExtract
{
    /// <summary>
    /// Groups extracted text pieces into words per line; a piece joins the current word only when
    /// its gap to the previous piece is small.
    /// </summary>
    public static class WoordOpbouw
    {
        // Largest gap between two pieces that still belong to one word at this font size.
        public static double WoordMarge(double a) { return Math.Max(0.5, 0.15 * (a > 1 ? a : 12)); }

        internal static List<TextRun> GeoWoorden(List<TextRun> a)
        {
            var b = new List<TextRun>();
            foreach (var cu in GroepeerRegels(a))
            {
                TextRun o = null;
                var r = double.MinValue; double t = 12;
                foreach (var @as in cu)
                {
                    // Gap from the end of the previous piece; the first piece of a line sees a
                    // huge gap from double.MinValue, so it always starts a word.
                    var by = @as.XStart - r;
                    // A gap above the margin or an overlap of more than 3 units starts a new word;
                    // the negated tests also start one on NaN.
                    if (o == null || !(by <= WoordMarge(t)) || !(by >= -3))
                    {
                        o = new TextRun { Text = "", Baseline = @as.Baseline, XStart = @as.XStart, Size = @as.Size, Bron = new List<TekenBron>() }; b.Add(o); t = @as.Size > 1 ? @as.Size : 12;
                    }
                    // The word keeps its sources only while every piece has one source per character.
                    if (o.Bron != null && @as.Bron != null && @as.Bron.Count == @as.Text.Length) o.Bron.AddRange(@as.Bron); else o.Bron = null;
                    o.Text += @as.Text; o.XEnd = @as.XEnd;
                    // The margin follows the largest size in the word so far; sizes of 1 or less
                    // count as 12.
                    if (@as.Size > t) t = @as.Size; r = @as.XEnd;
                }
            }
            return b;
        }

        static IEnumerable<List<TextRun>> GroepeerRegels(List<TextRun> runs)
        {
            var lijn = runs.Where(r => r != null && r.Text != null && r.Text.Length > 0).OrderByDescending(r => r.Baseline).ToList();
            var mand = new List<TextRun>(); double basis = double.NaN;
            foreach (var r in lijn)
            {
                // Pieces within 2 units of the line's first baseline share a line; with baselines
                // 700, 699, 697 the third starts a new line.
                if (mand.Count > 0 && Math.Abs(r.Baseline - basis) > 2) { yield return mand.OrderBy(x => x.XStart).ToList(); mand = new List<TextRun>(); }
                if (mand.Count == 0) basis = r.Baseline;
                mand.Add(r);
            }
            if (mand.Count > 0) yield return mand.OrderBy(x => x.XStart).ToList();
        }
    }
}
