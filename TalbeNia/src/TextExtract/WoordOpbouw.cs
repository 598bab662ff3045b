/*
 * Rebuilds words from positioned text pieces. GroepeerRegels sorts pieces by baseline from top to
 * bottom, groups them into lines and orders each line left to right. GeoWoorden then joins
 * neighbouring pieces on a line into one TextRun when the gap between them fits WoordMarge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeNia.TextExtract
{
    public static class WoordOpbouw
    {
        // Largest gap between two pieces that still belong to one word at this font size.
        public static double WoordMarge(double grootte) { return Math.Max(0.5, 0.15 * (grootte > 1 ? grootte : 12)); }

        internal static List<TextRun> GeoWoorden(List<TextRun> stukken)
        {
            var woorden = new List<TextRun>();
            foreach (var regel in GroepeerRegels(stukken))
            {
                TextRun woord = null;
                // woord starts null, which forces a new word on the first piece, so the initial
                // vorigEind never decides a split.
                var vorigEind = double.MinValue; double maxGrootte = 12;
                foreach (var stuk in regel)
                {
                    var gat = stuk.XStart - vorigEind;
                    // With maxGrootte 12 the margin is 1.8. After a piece ending at 100, a piece
                    // starting at 101.5 joins the word, and one at 102 starts a new word. An
                    // overlap of more than 3 units also splits. The negated tests start a new word
                    // when the gap is NaN.
                    if (woord == null || !(gat <= WoordMarge(maxGrootte)) || !(gat >= -3))
                    {
                        woord = new TextRun { Text = "", Baseline = stuk.Baseline, XStart = stuk.XStart, Size = stuk.Size, Bron = new List<TekenBron>() }; woorden.Add(woord); maxGrootte = stuk.Size > 1 ? stuk.Size : 12;
                    }
                    // The word keeps its sources only while every piece has one source per character.
                    if (woord.Bron != null && stuk.Bron != null && stuk.Bron.Count == stuk.Text.Length) woord.Bron.AddRange(stuk.Bron); else woord.Bron = null;
                    woord.Text += stuk.Text; woord.XEnd = stuk.XEnd;
                    // maxGrootte tracks the largest size in the current word, which widens the
                    // margin for later pieces.
                    if (stuk.Size > maxGrootte) maxGrootte = stuk.Size; vorigEind = stuk.XEnd;
                }
            }
            return woorden;
        }

        static IEnumerable<List<TextRun>> GroepeerRegels(List<TextRun> runs)
        {
            var gesorteerd = runs.Where(r => r != null && r.Text != null && r.Text.Length > 0).OrderByDescending(r => r.Baseline).ToList();
            var mand = new List<TextRun>(); double basis = double.NaN;
            foreach (var r in gesorteerd)
            {
                // Each baseline is compared with the first baseline of the current line, not the
                // previous piece. So 700, 699 and 698.5 stay together, but 697 starts a new line.
                if (mand.Count > 0 && Math.Abs(r.Baseline - basis) > 2) { yield return mand.OrderBy(x => x.XStart).ToList(); mand = new List<TextRun>(); }
                if (mand.Count == 0) basis = r.Baseline;
                mand.Add(r);
            }
            if (mand.Count > 0) yield return mand.OrderBy(x => x.XStart).ToList();
        }
    }
}
