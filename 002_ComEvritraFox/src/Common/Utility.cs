/*
 * Collects small static helpers used across the program: the per-user folder for logs, byte-array
 * concatenation, the host name, conversions of the local or peer Bluetooth address between native
 * text, colon form and bytes, and a few string and XML transformations. The address helpers call
 * FoxToolInterop with a 30-character buffer and reshape what comes back. GetDeviceMacByte chains
 * GetDeviceMac into StringMacToByteMac, so it relies on the native text already being
 * colon-separated.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Xml;
using Com.Evritra.Fox.Network.Wlan;

namespace Com.Evritra.Fox.Common
{
    internal class Utility
    {
        /// <summary>
        /// Null by default, which selects LocalApplicationData.
        /// </summary>
        public static string LOGFOLDER; 

        /// <summary>
        /// Returns LocalApplicationData\Evritra\Fox\&lt;folder&gt;, or
        /// LOGFOLDER\Fox\&lt;folder&gt; when LOGFOLDER is set, creating the folder if needed. Set
        /// LOGFOLDER before Logger.LoadConfig to move the logs.
        /// </summary>
        public static string GetTempPath(string folder)
        {
            string path;
            if (LOGFOLDER==null)
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Evritra\Fox\" + folder);
            else
                path = Path.Combine(LOGFOLDER, @"Fox\" + folder); 
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return path;
        }

        /// <summary>
        /// 组装byte数组
        /// </summary>
        /// <param name="arrays"></param>
        /// <returns></returns>
        public static byte[] Combine(params byte[][] arrays)
        {
            // The total length is summed first, then each array is copied at the running offset:
            // {1,2} and {3} give {1,2,3}, copied at offsets 0 and 2. A null element throws.
            byte[] rv = new byte[arrays.Sum(x => x.Length)];
            int offset = 0;
            foreach (byte[] array in arrays)
            {
                System.Buffer.BlockCopy(array, 0, rv, offset, array.Length);
                offset += array.Length;
            }
            return rv;
        }

        public static string GetDeviceName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// 获得本机蓝牙地址
        /// </summary>
        /// <returns></returns>
        public static string GetDeviceMac()
        {
            StringBuilder address = new StringBuilder(30);
            // The text is taken from the buffer whatever the native call returns, so it may be
            // empty.
            FoxToolInterop.GetBthAddress(address);

            return address.ToString();
        }

        /// <summary>
        /// 获得目标机子蓝牙地址
        /// </summary>
        /// <returns></returns>
        public static string GetPeerDeviceMac(IntPtr socketID)
        {
            StringBuilder address = new StringBuilder(30);
            FoxToolInterop.GetPeerBthAddress(socketID, address);

            var mac = address.ToString();
            var realMac = "";
            // Groups the native text two characters at a time, so "001122AABBCC" becomes
            // "00:11:22:AA:BB:CC". X2 has no effect on a string, so letters keep the case they
            // arrived in. An odd trailing character is dropped, and empty text gives "".
            for (int i = 0; i < mac.Length / 2; i++)
            {
                realMac += string.Format("{0:X2}:", mac.Substring(2 * i, 2));
            }

            // Removes the colon added after the last pair.
            realMac = realMac.TrimEnd(':'); 
            return realMac;
        }

        /// <summary>
        /// 获得本机蓝牙地址，是byte类型
        /// </summary>
        /// <returns></returns>
        public static byte[] GetDeviceMacByte()
        {
            return StringMacToByteMac(GetDeviceMac());
        }

        public static string ByteMacToStringMac(byte[] btMac, int startIndex)
        {
            // Reads six bytes starting at startIndex, so the array needs at least six bytes from
            // there, and wraps them in parentheses, e.g. "(00:1A:7D:DA:71:13)".
            var mac = String.Format("({0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2})",
                                    btMac[startIndex], btMac[startIndex + 1], btMac[startIndex + 2],
                                    btMac[startIndex + 3],
                                    btMac[startIndex + 4], btMac[startIndex + 5]);
            return mac;
        }

        /// <summary>
        /// 转成byte类型mac地址
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public static byte[] StringMacToByteMac(string mac)
        {
            byte[] bt = new byte[6];

            // Null or empty input gives six zero bytes.
            if (string.IsNullOrEmpty(mac))
            {
                return bt;
            }

            string[] substr = mac.Split(':');

            // Only a six-part string is parsed, so "00:1A:7D:DA:71:13" gives 0x00, 0x1A, 0x7D,
            // 0xDA, 0x71, 0x13. Any other part count also returns six zero bytes, while a part
            // that is not hex makes Convert.ToByte throw.
            if (substr != null && substr.Length == 6)
            {
                for (int i = 0; i < substr.Length; i++)
                {
                    bt[i] = Convert.ToByte(substr[i], 16);
                }
            }

            return bt;
        }

        /// <summary>
        /// 得到SSIDName
        /// </summary>
        /// <param name="ssid"></param>
        /// <returns></returns>
        public static string GetSSIDName(Dot11Ssid ssid)
        {
            // Only the first SSIDLength bytes of the SSID buffer are decoded as UTF-8.
            return Encoding.UTF8.GetString(ssid.SSID, 0, (int)(ssid.SSIDLength));
        }

        /// <summary>
        /// XML格式化
        /// </summary>
        /// <param name="xmlPath"></param>
        /// <returns></returns>
        public static string ConvertXmlToString(string xmlPath)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // A null resolver stops the loader from fetching external DTDs or entities.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(xmlPath);
                MemoryStream stream = new MemoryStream();
                // A null encoding makes XmlTextWriter write UTF-8, which the reader below decodes.
                XmlTextWriter writer = new XmlTextWriter(stream, null);
                writer.Formatting = Formatting.Indented;
                xmlDoc.Save(writer);
                StreamReader sr = new StreamReader(stream, Encoding.UTF8);
                // The stream has to be rewound after writing; otherwise the reader would start at
                // the end and return nothing.
                stream.Position = 0;
                string xmlString = sr.ReadToEnd();
                sr.Close();
                stream.Close();
                return xmlString;
            }
            catch (Exception ex)
            {
                // Any load or write failure is logged and turns into an empty string.
                Logger.Instance.Error("ConvertXmlToString", ex, "ConvertXmlToString error.");
                return string.Empty;
            }
        }

        /// <summary>
        /// 处理XML特殊字符
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string ReplaceXMLSpecialChars(string data)
        {
            // & is replaced first so the ampersands added by the later replacements are not
            // escaped again: "a<b" becomes "a&lt;b", not "a&amp;lt;b".
            return data.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;").Replace("\"", "&quot;");
        }
        
        /// <summary>
        /// 将字符串以UTF8方式转换成HexStream字符串
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string ToHexString(string data)
        {
            // Each UTF-8 byte becomes two uppercase hex digits: "Ab" encodes to 0x41 0x62 and
            // becomes "4162". Empty input gives an empty string.
            var utf8bytes = Encoding.UTF8.GetBytes(data);
            if (utf8bytes == null || utf8bytes.Length == 0)
            {
                return string.Empty;
            }

            var result = new StringBuilder();
            foreach (var item in utf8bytes)
            {
                result.Append(item.ToString("X2"));
            }

            return result.ToString();
        }
    }
}
