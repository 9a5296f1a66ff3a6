/*
 * Holds the byte-order-mark arrays that StringUtil.Decode compares against the start of a buffer,
 * in declaration order, to choose a text encoding.
 */
namespace Dravonor.Synapse.Helper.Encoding
{
    public class Mask
    {
        public Mask() { }

        public static readonly byte[] UTF8 = { 0xEF, 0xBB, 0xBF };
        public static readonly byte[] UTF16BE = { 0xFE, 0xFF };
        public static readonly byte[] UTF16LE = { 0xFF, 0xFE };
        public static readonly byte[] UTF32BE = { 0x00, 0x00, 0xFE, 0xfE };
        public static readonly byte[] UTF32LE = { 0xFF, 0xFE, 0x00, 0x00 };
    }

}
