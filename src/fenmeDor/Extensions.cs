using System;
using System.IO;
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace fenmeDor
{
    [Flags]
    public enum SecurityProtocolType
    {
        /// <summary>
        /// These values match the Tls11 and Tls12 members of System.Net.SecurityProtocolType, which
        /// the cast in SetSecurityProtocols relies on. [Flags] lets them be combined.
        /// </summary>
        Tls11 = 768,
        Tls12 = 3072
    }

    public static class Extensions
    {
        private static CultureInfo mainCultureInfo = null;

        public static readonly DateTime cDate2000 = new DateTime(2000, 1, 1);

        #region system
        /// <summary>
        /// Built on the first call and reused afterwards. Numbers use a point for decimals and a
        /// space for thousands, and the '/' in ShortDatePattern prints as the '-' DateSeparator.
        /// </summary>
        private static CultureInfo GetMainCultureInfo()
        {
            if (mainCultureInfo == null)
            {
                mainCultureInfo = new CultureInfo("pl-PL", true);
                mainCultureInfo.NumberFormat.CurrencyDecimalSeparator = ".";
                mainCultureInfo.NumberFormat.CurrencyGroupSeparator = " ";
                mainCultureInfo.NumberFormat.CurrencyGroupSizes = new int[] { 3, 0 };
                mainCultureInfo.NumberFormat.NumberDecimalDigits = 10;
                mainCultureInfo.NumberFormat.NumberDecimalSeparator = ".";
                mainCultureInfo.NumberFormat.NumberGroupSeparator = " ";
                mainCultureInfo.NumberFormat.NumberGroupSizes = new int[] { 3, 0 };
                mainCultureInfo.NumberFormat.PercentDecimalSeparator = ".";
                mainCultureInfo.NumberFormat.PercentGroupSeparator = " ";
                mainCultureInfo.NumberFormat.PercentGroupSizes = new int[] { 3, 0 };
                mainCultureInfo.DateTimeFormat.DateSeparator = "-";
                mainCultureInfo.DateTimeFormat.TimeSeparator = ":";
                mainCultureInfo.DateTimeFormat.ShortDatePattern = "yyyy/MM/dd";
                mainCultureInfo.DateTimeFormat.ShortTimePattern = "HH:mm:ss";
                mainCultureInfo.DateTimeFormat.LongTimePattern = "HH:mm:ss";
            }
            return mainCultureInfo;
        }

        /// <summary>
        /// Funkcja-pomocnik konwertująca tekst na liczbę typu double.
        /// </summary>
        /// <param name="text">Tekst do konwersji</param>
        /// <returns>Wartość liczbowa typu double</returns>
        public static double ToDouble(this string text)
        {
            // double.Parse accepts thousands separators here, so "1 234.5" gives 1234.5, while
            // "1,5" throws FormatException.
            return double.Parse(text, GetMainCultureInfo());
        }

        /// <summary>
        /// Funkcja-pomocnik konwertująca tekst na liczbę typu int.
        /// </summary>
        /// <param name="text">Tekst do konwersji</param>
        /// <returns>Wartość liczbowa typu int</returns>
        public static int ToInt(this string text)
        {
            // The default integer style allows no thousands separator, so "1 234" throws
            // FormatException, while "-42" parses.
            return int.Parse(text, GetMainCultureInfo());
        }

        /// <summary>
        /// Reads from the stream's current position to its end through a memory copy, then decodes
        /// with StreamReader's default UTF-8 and byte-order-mark detection. The source is left at
        /// its end, so callers rewind it before reading again.
        /// </summary>
        public static string ReadToEnd_str(this Stream stream)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {

                stream.CopyTo(memoryStream);
                memoryStream.Position = 0;
                using (StreamReader streamReader = new StreamReader(memoryStream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file. Only bytes from the current position onward
        /// are written.
        /// </summary>
        public static void SaveToFile(this Stream stream, string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create, System.IO.FileAccess.Write))
            {
                stream.CopyTo(fs);
            }
        }

        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            // Only a valid, signed certificate is accepted.
            return policyErrors == SslPolicyErrors.None;
        }
        #endregion

        
        /// <summary>
        /// The assignment replaces the previous protocol set rather than adding to it. Removing the
        /// callback before adding it keeps it registered once however often this runs. The callback
        /// accepts a certificate only when no SSL policy errors are reported.
        /// </summary>
        public static void SetSecurityProtocols(SecurityProtocolType protocols = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12)
        {
            ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType)protocols;
            ServicePointManager.ServerCertificateValidationCallback -= ValidateRemoteCertificate;
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
        }

    }
}
