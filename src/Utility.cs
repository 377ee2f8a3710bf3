/*
 * Turns a byte array into colon-separated lowercase hex, and a string into the raw UTF-16 bytes of
 * its characters.
 */
using System.Text;

namespace PrireRel {
    internal class Utility {
        // b'67 23 30 00 00 00 00 00 06 07 06 0b 06 03 09 00' -> '67:23:30:00:00:00:00:00:06:07:06:0b:06:03:09:00'
        internal static string bytesToHex(byte[] byteArray) {
            // The capacity is only a starting size. The text grows to 3n-1 characters, and an
            // empty array gives an empty string.
            var builder = new StringBuilder(byteArray.Length * 2);
            for (int i = 0; i < byteArray.Length; i++){
                if (i < byteArray.Length - 1){
                    builder.AppendFormat("{0:x2}:", byteArray[i]);
                }else{
                    builder.AppendFormat("{0:x2}", byteArray[i]);
                }
            }
            return builder.ToString();
        }

        internal static byte[] stringToBytes(string str) {
            // Each char takes two bytes, copied in the machine's byte order, so "A" becomes 41 00
            // on a little-endian machine.
            var bytes = new byte[str.Length * 2];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
