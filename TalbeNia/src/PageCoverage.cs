/*
 * Bit flags for page coverage; values can be combined with bitwise OR.
 */
using System;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>Paginadekking.</summary>
    [Flags]
    public enum PageCoverage
    {
        /// <summary>
        /// Zero: no coverage flag set.
        /// </summary>
        None = 0,
        WhiteFill = 1 << 0,
        FullPageImage = 1 << 1,
    }
}
