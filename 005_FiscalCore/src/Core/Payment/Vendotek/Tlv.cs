/*
 * Builds, writes and parses tag-length-value records whose tags and lengths follow BER-style
 * rules. A multi-octet tag is signalled by all five low bits set in its first octet and by the
 * high bit on each later octet except the last, and a length takes a short, long or indefinite
 * form. Outgoing values are built from strings by the public constructor, which accepts only tags
 * found in TAGS, and are serialized by Write as WriteTag, then WriteLength, then the raw bytes.
 * Incoming buffers go through Parse, which loops ReadNextTag and ReadLength over a MemoryStream
 * and wraps each value with the private byte constructor. Values are read back as ASCII, as UTF-8
 * or as a decimal number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FiscalCore.Core.Payment.Vendotek
{
    public class Tlv
    {
        /// <summary>
        /// Registry of tag types that the public string constructor accepts. Only the Tag of each
        /// entry is matched there, and the second argument is stored in that entry's maxLength.
        /// Parse does not consult this list, so it can return tags that are not listed here.
        /// </summary>
        private static readonly List<Tlv> TAGS = new List<Tlv>
        {
            new Tlv(TlvTagType.MESSAGE_NAME, 3),
            new Tlv(TlvTagType.OPERATION_NUMBER, 8),
            new Tlv(TlvTagType.AMOUNT, 12),
            new Tlv(TlvTagType.KEEPALIVE_INTERVAL, 3),
            new Tlv(TlvTagType.OPERATION_TIMEOUT, 3),
            new Tlv(TlvTagType.EVENT_NAME, 5),
            new Tlv(TlvTagType.EVENT_NUMBER, 8),
            new Tlv(TlvTagType.PRODUCT_ID, 6),
            new Tlv(TlvTagType.QR_CODE, -1),
            new Tlv(TlvTagType.TCP_IP_DESTINATION, -1),
            new Tlv(TlvTagType.OUTGOING_BYTE_COUNTER, 12),
            new Tlv(TlvTagType.SIMPLE_DATA_BLOCK, -1),
            new Tlv(TlvTagType.CONFIRM_DATA_BLOCK, -1),
            new Tlv(TlvTagType.PRODUCT_NAME, -1),
            new Tlv(TlvTagType.POS_MANAGEMENT_DATA, -1),
            new Tlv(TlvTagType.LOCAL_TIME, -1),
            new Tlv(TlvTagType.SYSTEM_INFO, -1),
            new Tlv(TlvTagType.BANKING_RECEIPT, -1),
            new Tlv(TlvTagType.DISPLAY_TIME, 8),
            new Tlv(TlvTagType.IMAGE_NAME, 64),
            new Tlv(TlvTagType.IMAGE_FLAGS, -1),
            new Tlv(TlvTagType.DISPLAY_TEXT, -1),
            new Tlv(TlvTagType.COORDINATES_AND_COLOR, 64),
            new Tlv(TlvTagType.HOST_ID, 3), 
            new Tlv(TlvTagType.LOYALTY_CODE, -1),
            new Tlv(TlvTagType.MFR_CARD_UID, -1)
        };

        private readonly int maxLength = 0;
        /// <summary>
        /// Raw value octets. Bytes returns this same array, so a caller that changes it also
        /// changes what a later Write emits.
        /// </summary>
        private readonly byte[] bytes;

        // value copy constructor
        private Tlv(byte[] bytes, TlvTagType tag)
        {
            // Used by Parse. The array is kept as given and no registry lookup is made, so any tag
            // value read from the data is accepted.
            this.bytes = bytes;
            Tag = tag;
        }

        // tag-only constructor
        private Tlv(TlvTagType tag, int maxLength)
        {
            // Used only to fill TAGS. These entries carry no value bytes.
            this.maxLength = maxLength;
            Tag = tag;
        }

        // value ASCII or UTF-8 constructor
        public Tlv(TlvTagType tag, string data, bool isUtf = false)
        {
            // With isUtf false, Encoding.ASCII turns every non-ASCII character into '?', so
            // Cyrillic text needs isUtf true to survive.
            var bytes = isUtf ? Encoding.UTF8.GetBytes(data) : Encoding.ASCII.GetBytes(data);
            // The tag must appear in TAGS, otherwise the constructor throws an exception that
            // names it.
            var tlv = TAGS.FirstOrDefault(t => t.Tag == tag);
            if (tlv == null)
            {
                throw new Exception($"Unsupported tag {tag}");
            }

            if (maxLength > 0 && bytes.Length > maxLength)
            {
                throw new Exception($"TLV {tag} cannot be longer than {maxLength} bytes");
            }

            Tag = tag;
            this.bytes = bytes;
        }

        public TlvTagType Tag { get; set; }

        public byte[] Bytes => bytes;

        public string AsAsciiString()
        {
            return Encoding.ASCII.GetString(bytes);
        }

        public string AsUtf8String()
        {
            return Encoding.UTF8.GetString(bytes);
        }

        public uint AsUint32()
        {
            // The value is read as ASCII decimal digits. For example, the bytes "000150" give 150,
            // and any non-digit content makes uint.Parse throw.
            return uint.Parse(AsAsciiString());
        }

        public void Write(Stream stream)
        {
            // The length written is the value's byte count, encoded by WriteLength, and the value
            // bytes follow it unchanged.
            WriteTag(stream, (uint) Tag);
            WriteLength(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Returns the tag octets packed big-endian into a uint. Returns null when the stream ends
        /// before any tag octet, which is how Parse detects the end of the data. Example: the
        /// octets 9F 02 give 0x9F02, because 0x9F has all five low bits set so another octet
        /// follows, and 0x02 has its high bit clear so it is the last. A lone 0x5A gives 0x5A.
        /// </summary>
        public static uint? ReadNextTag(Stream stream, bool removeEmvPadding = false)
        {
            uint tagValue = 0;
            var index = 0;
            // read tag safely and raise an exception if its length is more than 4 bytes
            while (true)
            {
                // The check runs before each read, so a fifth octet is never consumed. After four
                // octets that all signal continuation, the call throws.
                if (index >= 4)
                {
                    throw new Exception($"TLV tag is more than 4 bytes long. Partial tag value: 0x{tagValue:x8}");
                }

                var nextByte = stream.ReadByte();
                if (nextByte == -1)
                {
                    // reached end of stream cleanly
                    if (index > 0)
                    {
                        // A stream that ends inside a multi-octet tag is an error, unlike a stream
                        // that ends cleanly between records.
                        throw new Exception($"Unexpected end of tag data. Partial tag value: 0x{tagValue:x8}");
                    }

                    return null;
                }

                // 0x00 and 0xff are EMV paddings
                if (removeEmvPadding && index == 0 &&
                    (nextByte == 0 || nextByte == 0xff))
                {
                    // Padding is skipped only while no tag octet has been read yet. A 00 or FF
                    // byte between records is dropped, but the same byte inside a tag is kept.
                    continue;
                }

                ++index;
                tagValue <<= 8;
                tagValue |= (byte) nextByte;
                // For the first octet, the tag is a single octet unless all five of its low bits
                // are set.
                if (index == 1 && ((nextByte & 0x1F) != 0x1F))
                {
                    return tagValue; // no more bytes
                }

                // For every later octet, a clear high bit marks the final octet of the tag.
                if (index != 1 && ((nextByte & 0x80) == 0))
                {
                    return tagValue; // no more bytes
                }
            }
        }

        /// <summary>
        /// Returns the length in octets, or null for the indefinite form 0x80. Example: 0x2A gives
        /// 42, and 0x82 0x01 0x2C is the long form with two length octets, giving 0x012C = 300.
        /// </summary>
        public static int? ReadLength(Stream stream)
        {
            // read the first octet
            var firstOctet = stream.ReadByte();
            if (firstOctet == -1)
            {
                throw new Exception("Unexpected end of stream while reading length");
            }

            // if first octet does not have the highest bit set, it is a short definite length
            if ((firstOctet & 0x80) == 0)
            {
                return firstOctet;
            }

            // if it is indefinite length, return null
            var octetCount = firstOctet & 0x7F;
            if (octetCount == 0)
            {
                return null;
            }

            // Long forms with more than four length octets are refused, because the result is
            // accumulated in an int.
            if (octetCount > 4)
            {
                throw new Exception($"Unsupported length: {octetCount} bytes");
            }

            // this is a long definite length; read the specified number of octets
            var length = 0;
            for (var i = 0; i < octetCount; ++i)
            {
                firstOctet = stream.ReadByte();
                if (firstOctet == -1)
                {
                    throw new Exception("Unexpected end of stream while reading length");
                }

                length <<= 8;
                length |= firstOctet;
            }

            return length;
        }

        /// <summary>
        /// Writes the uint tag big-endian, dropping leading zero octets, and checks each octet
        /// against the same rules ReadNextTag uses, so a tag that passes reads back as the same
        /// value. Example: 0x9F02 skips two zero octets, writes 9F (low bits set, so more follow),
        /// then writes 02 (high bit clear, so it is last).
        /// </summary>
        public static void WriteTag(Stream stream, uint tag)
        {
            var start = true;
            for (var i = 3; i >= 0; --i)
            {
                var d = (byte) ((tag >> (8 * i)) & 0xFF);
                // The i > 0 guard always keeps the last octet, so tag 0 is written as a single
                // 0x00.
                if (d == 0x00 && start && i > 0) continue;
                if (start)
                {
                    if (i == 0)
                    {
                        // A single-octet tag with all five low bits set would make a reader expect
                        // more octets, so a tag of 0x1F alone throws here.
                        if ((d & 0x1F) == 0x1F)
                        {
                            throw new Exception(
                                "Invalid tag value: first octet indicates subsequent octets, but no subsequent octets found");
                        }
                    }
                    else
                    {
                        if ((d & 0x1F) != 0x1F)
                        {
                            throw new Exception(
                                "Invalid tag value: first octet indicates no subsequent octets, but subsequent octets found");
                        }
                    }
                }
                else
                {
                    if (i == 0)
                    {
                        if ((d & 0x80) == 0x80)
                        {
                            throw new Exception("Invalid tag value: last octet indicates subsequent octets");
                        }
                    }
                    else
                    {
                        // Middle octets must carry the high bit. For example, 0x9F0102 fails at
                        // the 01 octet.
                        if ((d & 0x80) != 0x80)
                        {
                            throw new Exception("Invalid tag value: non-last octet indicates no subsequent octets");
                        }
                    }
                }

                stream.WriteByte(d);
                start = false;
            }
        }

        /// <summary>
        /// Mirrors ReadLength. Null writes the indefinite marker 0x80, and 0 to 127 is written as
        /// one octet. Larger values are written as 0x80 plus the octet count, followed by the value
        /// big-endian. Example: 200 gives 81 C8, and 300 gives 82 01 2C.
        /// </summary>
        public static void WriteLength(Stream stream, int? length)
        {
            if (length == null)
            {
                stream.WriteByte(0x80); // indefinite length
                return;
            }

            if (length < 0)
            {
                throw new Exception($"Invalid length value: {length}");
            }

            // write short forms
            if (length <= 0x7F)
            {
                stream.WriteByte((byte) length);
                return;
            }

            int octetCount;
            if (length <= 0xFF)
            {
                octetCount = 1;
            }
            else if (length <= 0xFFFF)
            {
                octetCount = 2;
            }
            else if (length <= 0xFFFFFF)
            {
                octetCount = 3;
            }
            else if (length <= 0xFFFFFFFF)
            {
                octetCount = 4;
            }
            else
            {
                throw new Exception($"Length value too big: {length}");
            }

            // long definite length, write them
            stream.WriteByte((byte) (0x80 | octetCount));
            // Emits the octets most significant first, shifting by 8 × i, and the byte cast keeps
            // only the low eight bits of each.
            for (var i = octetCount - 1; i >= 0; --i)
            {
                var d = (byte) (length >> (8 * i));
                stream.WriteByte(d);
            }
        }

        /// <summary>
        /// Reads records until ReadNextTag reports a clean end and returns them in stream order.
        /// Pass removeEmvPadding to drop 00 or FF filler between records. A truncated tag, length
        /// or value throws, and the records read so far are lost.
        /// </summary>
        public static List<Tlv> Parse(byte[] data, bool removeEmvPadding = false)
        {
            var result = new List<Tlv>();
            using (var stream = new MemoryStream(data))
            {
                while (true)
                {
                    var tagValue = ReadNextTag(stream, removeEmvPadding);
                    if (!tagValue.HasValue)
                    {
                        break;
                    }

                    // The tag is cast to TlvTagType without any check, so unknown tags come back
                    // as unnamed enum values.
                    var tag = (TlvTagType) tagValue.Value;
                    var length = ReadLength(stream);
                    // Zero-length records are consumed but left out of the result, so a tag sent
                    // with an empty value does not appear in the list.
                    if (length is 0)
                    {
                        continue;
                    }

                    if (!length.HasValue)
                    {
                        throw new Exception("Indefinite TLV length not supported");
                    }

                    var tagData = new byte[length.Value];
                    var offset = 0;
                    do
                    {
                        // Stream.Read may return fewer bytes than requested, so reading repeats
                        // until the value is full. A zero return means the data ended early.
                        var count = stream.Read(tagData, offset, length.Value - offset);
                        if (count == 0)
                        {
                            throw new Exception("Unexpected end of stream while reading data");
                        }

                        offset += count;
                    } while (offset != length);

                    result.Add(new Tlv(tagData, tag));
                }
            }

            return result;
        }
    }
}
