/*
 * Static helpers for the Android app. They build a watermark label into a layout, locate cache and
 * private storage folders, parse comma-separated number and flag lists, format numbers, compose
 * server URLs, and validate host names and ports. The cache folder is chosen once, when the class
 * is first used, and both cache path helpers build on it. The list parsers split on commas only
 * and differ in how they treat bad elements: the numeric ones store 0, while the boolean and hex
 * ones let the exception through.
 */
using System;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System.Xml;
using ZALVEBEX.Views;
using ZALVEBEX.DataHandling;
using System.Globalization;

namespace ZALVEBEX.Utils
{
    public class Util
    {
        /// <summary>
        /// Evaluated once by the static initialiser on first use of Util, so Application.Context
        /// must already exist; a later change in storage state is not picked up.
        /// </summary>
        private static string cacheDir = InitCacheDir();

        /// <summary>
        /// Removes the current label only if it is a child of this layout, then always builds a new
        /// WaterMark and appends it. freeText is passed by ref so the caller's variable ends up
        /// pointing at the new view.
        /// </summary>
        public static void PrepareFreeText(Activity activity, ViewGroup freeTextLinearLayout, ref WaterMark freeText, int backgroundId, int stringId, float angle = 0f)
        {
            if (freeTextLinearLayout.IndexOfChild(freeText) != -1)
            {
                freeTextLinearLayout.RemoveView(freeText);
                freeText = null;
            }

            freeText = new WaterMark(activity, 2f, true, 0x4B00FF00, angle);
            freeText.SetBackgroundResource(backgroundId);
            freeText.Text = activity.GetString(stringId);
            freeText.Gravity = GravityFlags.Center;
            freeText.SetTextColor(Color.Argb(150, 0, 0, 0));

            freeTextLinearLayout.AddView(freeText);
        }

        private static string InitCacheDir()
        {
            string cachePath;

            // Prefers the external cache when storage is mounted, and falls back to the internal
            // cache if ExternalCacheDir is null.
            if (Android.OS.Environment.ExternalStorageState == Android.OS.Environment.MediaMounted)
                cachePath = (Android.App.Application.Context.ExternalCacheDir ?? Android.App.Application.Context.CacheDir).AbsolutePath;
            else
                cachePath = Android.App.Application.Context.CacheDir.AbsolutePath;

            return cachePath;
        }

        public static string GetThumbnailFolder()
        {
			// Only builds the path, with a trailing slash; nothing here creates the folder.
			return cacheDir+"/thumb/";
        }

        public static string GetCacheDirectory()
        {
            return cacheDir;
        }

        public static string GetPrivateApplicationFolder()
        {
            return Application.Context.FilesDir.AbsolutePath;
        }

        public static double[] ParseDoubleArray(string arrayStr)
        {
            char[] delimeter = { ',' };
            string[] numStrings = arrayStr.Split(delimeter);
            double[] result = new double[numStrings.Length];

            for (int count = 0; count < numStrings.Length; count++)
            {
                try
                {
                    // Invariant parsing reads "1.5" the same under any device locale. A bad
                    // element becomes 0 instead of aborting, so "1.5,x,2" gives [1.5, 0, 2]. The
                    // result length is always the comma count plus one, and an empty string gives
                    // [0].
                    result[count] = Double.Parse(numStrings[count], NumberFormatInfo.InvariantInfo);
                }
                catch (Exception)
                {
                    result[count] = 0.0;
                }
            }

            return result;
        }

        public static float[] ParseFloatArray(string arrayStr)
        {
            char[] delimeter = { ',' };
            string[] numStrings = arrayStr.Split(delimeter);
            float[] result = new float[numStrings.Length];

            for (int count = 0; count < numStrings.Length; count++)
            {
                try
                {
                    result[count] = Single.Parse(numStrings[count], NumberFormatInfo.InvariantInfo);
                }
                catch (Exception)
                {
                    result[count] = 0f;
                }
            }

            return result;
        }

        public static int[] ParseIntArray(string arrayStr)
        {
            char[] delimeter = { ',' };
            string[] numStrings = arrayStr.Split(delimeter);
            int[] result = new int[numStrings.Length];

            for (int count = 0; count < numStrings.Length; count++)
            {
                try
                {
                    // Int32.Parse here uses the current culture and integer style, so "3.0" fails
                    // and is stored as 0.
                    result[count] = Int32.Parse(numStrings[count]);
                }
                catch (Exception)
                {
                    result[count] = 0;
                }
            }

            return result;
        }

        public static long[] ParseLongArray(string arrayStr)
        {
            char[] delimeter = { ',' };
            string[] numStrings = arrayStr.Split(delimeter);
            long[] result = new long[numStrings.Length];

            for (int count = 0; count < numStrings.Length; count++)
            {
                try
                {
                    result[count] = Int64.Parse(numStrings[count]);
                }
                catch (Exception)
                {
                    result[count] = 0;
                }
            }

            return result;
        }

        /// <summary>
        /// Tries true or false in any case, then a whole number, then a current-culture double, so
        /// "0.5" is true and "0" is false. Text that none of these accept makes Double.Parse throw.
        /// </summary>
        public static bool ParseBool(string boolStr)
        {
            bool res;
            if (bool.TryParse(boolStr, out res))
                return res;

            long lres;
            if (long.TryParse(boolStr, out lres))
                return lres != 0;

            double dres = Double.Parse(boolStr);
            return dres != 0.0;
        }


        public static bool[] ParseBoolArray(string arrayStr)
        {
            char[] delimeter = { ',' };
            string[] numStrings = arrayStr.Split(delimeter);
            bool[] result = new bool[numStrings.Length];

            for (int count = 0; count < numStrings.Length; count++)
            {
                // There is no catch here, so one unparsable element throws for the whole list,
                // unlike the numeric parsers.
                result[count] = ParseBool(numStrings[count]);
            }

            return result;
        }

        public static int[] ParseHexIntArray(string arrayStr)
        {
            char[] delimeter = { ',' };
            string[] hexNumStrings = arrayStr.Split(delimeter);
            int[] result = new int[hexNumStrings.Length];

            for (int count = 0; count < hexNumStrings.Length; count++)
            {
                // Convert.ToInt32 with base 16 throws on bad input and reads eight-digit values as
                // two's complement, so "FFFFFFFF" gives -1.
                result[count] = Convert.ToInt32(hexNumStrings[count], 16);
            }

            return result;
        }

        public static int ParseHexInt(string str)
        {
            return Convert.ToInt32(str, 16);
        }

        public static string NameForNode(XmlNode node)
        {
            // Prefers the value of a name attribute, falls back to the node's own name, and gives
            // null for a null node.
            if (node != null)
            {
                if (node.Attributes != null)
                {
                    XmlNode nameNode = node.Attributes.GetNamedItem("name");
                    if (nameNode != null)
                        return nameNode.Value;
                }
                return node.Name;
            }
            return null;
        }

        public static string Spaces(int numSpaces)
        {
            return new string(' ', numSpaces);
        }

        public static string IndentLines(string str, int numSpaces)
        {
            string spaces = Spaces(numSpaces);
            string replaceStr = "\n" + spaces;
            str = str.Replace("\n", replaceStr);

            // Both the first line and every line after a newline get the prefix, so "a" newline
            // "b" with 2 becomes two spaces before each of a and b.
            return spaces + str;
        }

        public static int ByteLengthForDataType(DataType type)
        {
            switch (type)
            {
                case DataType.INT:
                    return 2;
                case DataType.UINT:
                    return 2;
                case DataType.DINT:
                    return 4;
                case DataType.UDINT:
                    return 4;
                case DataType.REAL:
                    return 4;
                // BOOL, Integer, STRING and any other type report 0, so BitLengthForDataType also
                // gives 0 for them.
                default:
                    return 0;
            }
        }

        public static int BitLengthForDataType(DataType type)
        {
            return ByteLengthForDataType(type) * 8;
        }

        public static bool InvariantTryParseFloat(string s, out float f)
        {
            // NumberStyles.Any also admits thousands separators, currency symbols and parentheses;
            // on failure f is 0.
            if (!Single.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out f))
                return false;
            
            return true;
        }

        public static String GetServerUrl(string ip, int port, string filename)
        {
            // The filename is inserted as given; the overload taking a RemoteApplication builds
            // the same form from its host and HTTP port.
            return String.Format("http://{0}:{1}/tablet/{2}", ip, port, filename);
        }

        public static string FormatNumber(double value, int decimalDigits = 0, bool groupDigits = false)
        {
            if (groupDigits)
                return value.ToString("N" + decimalDigits);

            // Builds a pattern of "0." plus one zero per decimal digit, so decimalDigits 2 gives
            // {0:0.00} and 3.14159 prints as 3.14 with the current culture's decimal symbol.
            return String.Format("{0:0." + String.Empty.PadLeft(decimalDigits, '0') + "}", value);
        }

        public static string FormatNumberInvariant(double value, int decimalDigits = 0, bool groupDigits = false)
        {
            if (groupDigits)
                return value.ToString("N" + decimalDigits, CultureInfo.InvariantCulture.NumberFormat);

            // The invariant NumberFormatInfo is read-only, so it is cloned before the group
            // separator is blanked; 1234.5 with two digits then prints 1234.50.
            NumberFormatInfo nfi = (NumberFormatInfo)(CultureInfo.InvariantCulture.NumberFormat.Clone());
            nfi.NumberGroupSeparator = "";
            return value.ToString("N" + decimalDigits, nfi);
        }

        public static String GetServerUrl(RemoteApplication ra, string filename)
        {
            return String.Format("http://{0}:{1}/tablet/{2}", ra.HostString, ra.HttpPort, filename);
        }

        public static float DegreesToRadians(float degrees)
        {
            // For example, 180 degrees gives π, about 3.1416.
            return (float)Math.PI * degrees / 180f;
        }

        // This method manages the case where angle is lower than zero
        public static float AngleClockwiseToCounterClockwise(float angle)
        {
            // Transform Clockwise angle to Counter Clockwise angle as defined in the
            // Standard Android Graphics Processing Library coordinate system.
            return (360 - (angle % 360)) % 360;
        }

        public static bool StartsWithChars(string lookup, string text)
        {
            // Compares chars ordinally, with lookup as the prefix sought at the start of text; an
            // empty lookup always matches.
            if (text.Length < lookup.Length)
                return false;

            for (int i = 0; i < lookup.Length; i++)
            {
                if (text[i] != lookup[i])
                    return false;
            }

            return true;
        }

        public static bool IsValidHostString(String hostString)
        {
            var type = Uri.CheckHostName(hostString);
            // Only DNS names and IPv4 addresses pass; IPv6 literals and anything reported as Basic
            // or Unknown are refused.
            if ((type == UriHostNameType.Dns) || (type == UriHostNameType.IPv4))
                return true;
            return false;
        }

        public static ushort? ParsePortNumber(String portNumber)
        {
            ushort port;
            // Accepts 1 to 65535; 0, negative, out-of-range or non-numeric text all give null.
            if (ushort.TryParse(portNumber, out port) && (port != 0))
                return port;
            return null;
        }
    }
}
