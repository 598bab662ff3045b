/*
 * Holds the settings for one signing call. By default the estimated size is 24000, and both PAdES
 * and timestamping are enabled.
 */
using System;
using TalbeNia.Cos;

namespace TalbeNia.Signing
{
    public sealed class SignOptions
    {
        public int EstimatedSize = 24000;
        public string Reason;
        public string Location;
        public string ContactInfo;
        public string Name;

        public int PageIndex;
        public double[] VisibleRect;
        public byte[] VisibleImage;
        public DateTime? SigningTime;
        public bool Pades = true;
        public bool Timestamp = true;
        public string TsaUrl = "http://tsa.certum.pl";
        public string Wachtwoord = "";
    }
}
