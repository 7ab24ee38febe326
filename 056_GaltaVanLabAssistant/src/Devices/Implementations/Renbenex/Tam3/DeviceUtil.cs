/*
 * Reads and edits comma-separated key:value info strings that describe devices, such as
 * "devId:3,sn:1234,rev:A_1". findInfoData is the single scanner, and the lookup and parse helpers
 * build on it. Those helpers turn missing or unparsable values into null, a default,
 * IntEx.Undefined or false. CleanupInfo drops empty pieces, removeData strips every piece for one
 * key, and setData runs both before putting the new key at the front. A separate pair converts
 * device ids between int and string, with 0 standing for no id.
 */
using System;

using System.Text;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
    //-----------------------------------------------------------------------------------------
    public class DeviceUtil
    {
        /// <summary>
        /// Returned by parseIdDevice when the info has no devId value or the value does not parse
        /// as an int.
        /// </summary>
        public const int DEFAULT_DEVICE_ID = 1007;

        //-----------------------------------------------------------------------------------------------
        //-----------------------------------------------------------------------------------------------
        private class TextRange
        {
            /// <summary>
            /// Index in the info string where a value starts, just after the key's colon.
            /// </summary>
            internal int start;
            /// <summary>
            /// Number of value characters, up to but not including the next comma or the end of the
            /// string.
            /// </summary>
            internal int length;
            //-----------------------------------------------------------------------
            internal TextRange(int start, int length)
            {
                this.start = start;
                this.length = length;
            }

        }
        //-----------------------------------------------------------------------------------------------
        private static TextRange findInfoData(String info, int startIndex, String key)
        {

            // Scans piece by piece from startIndex, comparing keys ordinally and case-sensitively.
            // Trace for key "devId" on "type:TAM3,devId:7": the first key has i=4, its value spans
            // 5..8, and p jumps to 10. The second key has i=5 and matches, giving start 16 and
            // length 1, which is "7".
            int p = startIndex;
            int pEnd = info.Length;
            int keyChars = key.Length;

            while (p < pEnd)
            {
                // Pass 1: find end of current key ending with ':'
                int i = 0;
                while ((p + i < pEnd) && (info[p + i] != ':') && (info[p + i] != ','))
                    i++;

                // A piece such as "foo," with no colon carries no key and is skipped whole.
                if ((p + i < pEnd) && (info[p + i] == ','))
                {
                    p = p + i + 1; // piece without a key, go on with the next one
                    continue;
                }

                // A final piece without a colon, or a colon as the very last character, stops the
                // search and yields null. An empty value elsewhere, as in "a:,b:1", gives a range
                // of length 0.
                if ((p + i + 1 >= pEnd) || (info[p + i] != ':'))
                    break; // wrongly formed key, abort

                // Pass 1b: find end of entire data 
                int j = 0;
                int startData = p + i + 1;
                // The value runs to the next comma only, so it may itself contain colons.
                while ((startData + j < pEnd) && (info[startData + j] != ','))
                    j++;

                // Pass 2: compare keys
                if (i == keyChars)
                {
                    // Only a key of exactly the wanted length is compared, so "devIdX" or "dev"
                    // never match "devId". On a mismatch, p moves past the value's comma to the
                    // next piece, and past pEnd at the end of the string.
                    bool ok = true;
                    for (int k = 0; k < keyChars; k++)
                    {
                        if (info[p + k] != key[k])
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (ok)
                    {
                        return new TextRange(startData, j);
                    }
                }

                // Advance p to next key
                p = startData + j + 1;
            }

            return null; // not found
        }

        //-----------------------------------------------------------------------------------------
        /// <summary>
        /// Find text for a given key
        /// </summary>
        /// <param name="info">Encoded text</param>
        /// <param name="key">key no to find</param>
        /// <returns>Associated information, null if not found</returns>
        public static String lookupInfoData(String info, String key)
        {
            // Returns the raw value text; when a key repeats, the first occurrence in the string
            // wins.
            TextRange tr = findInfoData(info, 0, key);
            if (tr != null)
            {
                return info.Substring(tr.start, tr.length);
            }
            else
            {
                return null;
            }
        }
        //-----------------------------------------------------------------------------------------
        /// <summary>
        /// Find integer value for a given key
        /// </summary>
        /// <param name="info">Encoded text</param>
        /// <param name="key">key no to find</param>
        /// <returns>Associated information, null if not found</returns>
        public static CInteger parseInfoInteger(String info, String key)
        {
            // Any value that int.Parse rejects, such as "12a" or an empty value, becomes null just
            // like a missing key.
            String src = lookupInfoData(info, key);
            if (src == null)
                return null;

            try
            {
                return new CInteger(int.Parse(src));
            }
            catch (Exception)
            {
                return null;
            }
        }
        //-----------------------------------------------------------------------------------------
        public static int parseInfoInt(String info, String key,int defaultValue)
        {
            // Falls back to defaultValue both when the key is absent and when its value is not a
            // valid int.
            CInteger val = parseInfoInteger(info,key);
            if (val == null)
				return defaultValue;
			return val.intValue();
		}
        //-----------------------------------------------------------------------------------------
        public static IntEx ParseInfoIntEx(String info, String key)
        {
            // Missing or unparsable values map to IntEx.Undefined.
            CInteger val = parseInfoInteger(info,key);
            if (val == null)
                return IntEx.Undefined;
			else
				return (IntEx)val.intValue();
		}
        //-----------------------------------------------------------------------------------------------
        public static String getIdDeviceString(int idDeviceInt)
        {
            // 0 is the "no id" value. It turns into null here, and getIdDeviceInt turns null or
            // non-numeric text back into 0.
            if (idDeviceInt == 0)
                return null;

            return idDeviceInt.ToString();
        }

        //-----------------------------------------------------------------------------------------------
        public static int getIdDeviceInt(String idDeviceString)
        {
            try
            {
                return int.Parse(idDeviceString);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        //-------------------------------------------------------------------------
        /// <summary>
        /// Determines the idDevice of a device from device information
        /// </summary>
        /// <param name="info">Device information, such as deviceType or info provided by 'hasDevice' operator</param>
        /// <returns>The idDevice of the device, DEFAULT_DEVICE_ID if idDevice is undetermined.</returns>
        public static int parseIdDevice(String info)
        {
            // "devId:0" yields 0, not the default; only a missing or unparsable value gives 1007.
            CInteger val = parseInfoInteger(info, "devId");
            if (val == null)
                val = new CInteger(DEFAULT_DEVICE_ID);

            int devId = val.intValue();
            return devId;
        }
        //-----------------------------------------------------------------------------------------------
        public static int[] parseDeviceIds(String info)
        {
            // Collects every devId value in order; for example, "devId:3,devId:x,devId:5" gives
            // {3, 5}. Unparsable values are skipped silently, and when none is found the result is
            // an empty array, not null.
            int p = 0;
            int[] devIds = new int[0];

            while (true)
            {
                TextRange range = findInfoData(info, p, "devId");
                if (range == null)
                    break;

                String src = info.Substring(range.start, range.length);
                try
                {
                    int val = int.Parse(src);

                    int n = devIds.Length;
                    devIds = MemUtilities.realloc(devIds, n + 1);
                    devIds[n] = val;
                }
                catch (Exception)
                {
                }
                // Resumes the search just past this value's comma, so the next devId piece is
                // found.
                p = range.start + range.length + 1;
            }

            return devIds;
        }
        //----------------------------------------------------------------------------
        public static bool HasIdDevice(String info)
        {
            // True only when devId is present and parses as an int; "devId:abc" counts as absent.
            CInteger intVal = parseInfoInteger(info, "devId");
            if (intVal == null)
                return false;
            return true;
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Determine serial number from instrument information
        /// </summary>
        /// <param name="info">Instrument information encoded as a string</param>
        /// <returns>Serial number of device, Undefined if unknown</returns>
        public static IntEx ParseSerialNo(String info)
        {
            // Reads the "sn" key; a missing or non-integer value gives IntEx.Undefined.
            CInteger val = parseInfoInteger(info, "sn");
            if (val == null)
                return IntEx.Undefined;
			else
				return new IntEx(val.intValue());
        }
        //-------------------------------------------------------------------------
        public static String GetRevision(String strType)
        {
            // An explicit rev key wins. Otherwise, a string with a comma or colon is a key list
            // without a revision and yields null. A bare word containing an underscore, such as
            // "A_12", is returned whole as the revision.
            String szRev = lookupInfoData(strType, "rev");
            if (szRev != null)
                return szRev;

            if ((strType.IndexOf(',') >= 0) || (strType.IndexOf(':') >= 0))
                return null;

            if (strType.IndexOf('_') >= 0)
                return strType;

            return null;
        }
        //-------------------------------------------------------------------------
        /// <summary>
        /// Clean up multiple  entries from info string , e.g. 
        /// '':TAM3,sn:1234,,,rev:123'. Does not mix with others.
        /// </summary>
        /// <param name="info">Info encoded as a string</param>
        /// <returns>Cleaned up info</returns>
        public static String CleanupInfo(String info)
        {
            // Rebuilds the string from the pieces between commas, keeping them in order and
            // joining the kept ones with single commas. Empty pieces are dropped, so
            // "sn:1234,,,rev:123" becomes "sn:1234,rev:123", and leading or trailing commas
            // vanish.
            int p = 0;
            StringBuilder strb = new StringBuilder();
            bool first = true;
            while (p < info.Length)
            {
                int pFirst = info.IndexOf(',', p);
                if (pFirst < 0)
                    pFirst = info.Length;

                String buf = info.Substring(p, pFirst - p);

                bool notJustComma = true;
                for (int i = 0; i < buf.Length; i++)
                {
                    if ((buf[0] & 0xFF) != 0xFF)
                    {
                        notJustComma = false;
                        break;
                    }
                }
                if (!notJustComma)
                {
                    if (!first)
                        strb.Append(",");
                    first = false;
                    strb.Append(buf);
                }
                p = pFirst + 1;
            }
            return strb.ToString();
        }
        /// <summary>
        /// Remove given key from info
        /// </summary>
        /// <param name="info">Info encoded as a string</param>
        /// <param name="key">Key to remove</param>
        /// <returns>New info with given key removed</returns>
        //-------------------------------------------------------------------------
        public static String removeData(String info, String key)
        {
            // Cleaning first means empty pieces cannot produce stray commas in the output.
            info = CleanupInfo(info);

            StringBuilder strb = new StringBuilder();
            char[] buf = info.ToCharArray();

            int theEnd = info.Length;
            int keyEnd = key.Length;

            int p = 0;
            bool first = true;
            bool havePurged = false;
            while (p < theEnd)
            {
                int k = 0;
                while ((k < keyEnd) && (p + k < theEnd) && (key[k] == buf[p + k]))
                {
                    k++;
                }

                // A piece is removed only if it starts with the full key followed directly by a
                // colon, and every such piece is removed. For example, removing "sn" from
                // "sn:1,snx:2,rev:3" leaves "snx:2,rev:3".
                if ((k >= keyEnd) && (p + k < theEnd) && (buf[p + k] == ':'))
                {
                    while ((p < theEnd) && (buf[p] != ','))
                        p++;
                    havePurged = true;
                }
                else
                {
                    if (!first)
                        strb.Append(',');
                    first = false;
                    while ((p < theEnd) && (buf[p] != ','))
                    {
                        strb.Append(buf[p++]);
                    }
                }

                if ((p < theEnd) && (buf[p] == ','))
                    p++;
            }
            // When nothing was removed, the cleaned input is returned rather than the rebuilt
            // copy.
            if (havePurged)
                return strb.ToString();
            return info;
        }

        /// <summary>
        /// Set input string so that given key and data gets the extræme fromo front, following what's left
        /// of old, non-duplicated info string.
        /// </summary>
        public static String setData(String info, String key, String data)
        {

            // Removing the old entries first keeps the key unique. For example,
            // setData("sn:5,rev:1", "rev", "2") gives "rev:2,sn:5", and on empty info it gives
            // just "rev:2" with no trailing comma. Data must not contain a comma, or the text
            // after it is read back as a separate piece.
            info = CleanupInfo(info);
            info = removeData(info, key);
            //---- Insert key item

            StringBuilder strb = new StringBuilder();
            strb.Append(key);
            strb.Append(':');
            strb.Append(data);
            if (info.Length != 0)
            {
                strb.Append(',');
                strb.Append(info);
            }
            return strb.ToString();
        }
        //-------------------------------------------------------------------------
    }
}
