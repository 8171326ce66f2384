/*
 * Represents one leaf field: a tag, a length, the encoded bytes and the decoded value kept side by
 * side. The Make overloads encode a .NET value according to its C# type and check it against the
 * tag's limits from FnTagDataAttribute. MakeFromBuffer goes the other way, decoding by the tag's
 * declared FnFieldType. ToBytes writes tag, length and data, and GetSize adds the 4 header bytes;
 * FnRecord and STLVField sum these sizes for their own lengths.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using Commons.Utils;

namespace Commons.Fiscal
{
    // TLV forms a single fiscal field in a data record
    public class TLVField: IBinaryField
    {
        private const int MAX_VLN_LENGTH = 6;
        private const int MAX_FVLN_LENGTH = 8;
        
        private FnTag tag;
        private ushort length;
        private byte[] data;
        /// <summary>
        /// Holds whatever was passed to Make or decoded, so its type depends on the path: Make(tag,
        /// short) stores a ushort, and Make(tag, bool) stores a bool.
        /// </summary>
        private object  value;

        private TLVField(FnTag tag, int length, object value, byte[] data)
        {
            this.tag = tag;
            this.length = (ushort)length;
            this.value = value;
            this.data = data;
        }

        /// <summary>
        /// Copies the other field's value under a new tag; the data array is shared, not copied.
        /// </summary>
        public TLVField(FnTag tag, TLVField source)
        {
            this.tag = tag;
            this.length = source.length;
            this.value = source.value;
            this.data = source.data;
        }

        public static TLVField Make(FnTag tag, byte data)
        {
            return new TLVField(tag, 1, data, new byte[]{data});
        }
        
        public static TLVField Make(FnTag tag, bool data)
        {
            return new TLVField(tag, 1, data, new byte[]{data?(byte)1:(byte)0});
        }

        /// <summary>
        /// The caller's array becomes both Value and Data without a copy, so changing it later
        /// changes the field.
        /// </summary>
        public static TLVField Make(FnTag tag, byte[] data)
        {
            if (data.Length > FnTagDataAttribute.GetFieldLength(tag))
            {
                throw new FiscalCoreException(FiscalErrorEnum.InvalidParameter, "Длина поля " + tag + " не может превышать " + FnTagDataAttribute.GetFieldLength(tag) + " байт, текущая длина - " + data.Length);
            }
            return new TLVField(tag, data.Length, data, data);
        }

        public static TLVField Make(FnTag tag, ushort data)
        {
            return new TLVField(tag, 2, data, Helper.ushortToBytes(data));
        }

        /// <summary>
        /// Negative numbers wrap: -1 becomes 65535 in two bytes.
        /// </summary>
        public static TLVField Make(FnTag tag, short data)
        {
            return Make(tag, (ushort)data);
        }

        public static TLVField Make(FnTag tag, uint data)
        {
            return new TLVField(tag, 4, data, Helper.uintToBytes(data));
        }

        /// <summary>
        /// The same wrap applies to int: -1 becomes 4294967295 in four bytes.
        /// </summary>
        public static TLVField Make(FnTag tag, int data)
        {
            return Make(tag, (uint)data);
        }
        
        /// <summary>
        /// Encodings longer than 6 bytes are rejected rather than cut.
        /// </summary>
        public static TLVField Make(FnTag tag, BigInteger data)
        {
            byte[] dataArray = Helper.bigIntegerToBytes(data);
            if (dataArray.Length > MAX_VLN_LENGTH)
            {
                throw new FiscalCoreException(FiscalErrorEnum.InvalidParameter, "Длина поля " + tag + " не может превышать " + MAX_VLN_LENGTH + " байт, текущая длина - " + dataArray.Length);
            }
            return new TLVField(tag, dataArray.Length, data, dataArray);
        }

        public static TLVField Make(FnTag tag, decimal data)
        {
            byte[] dataArray = Helper.bigDecimalToBytes(data);
            if (dataArray.Length > MAX_FVLN_LENGTH)
            {
                throw new FiscalCoreException(FiscalErrorEnum.InvalidParameter, "Длина поля " + tag + " не может превышать " + MAX_FVLN_LENGTH + " байт, текущая длина - " + dataArray.Length);
            }
            return new TLVField(tag, dataArray.Length, data, dataArray);
        }

        /// <summary>
        /// Over-long text is cut to the tag's byte limit rather than rejected. Length and data
        /// reflect the cut bytes, but Value keeps the full string, and the cut can fall inside a
        /// multi-byte character.
        /// </summary>
        public static TLVField Make(FnTag tag, string data)
        {
            try
            {
                byte[] dataArray = Encoding.UTF8.GetBytes(data);

                int maxLength = FnTagDataAttribute.GetFieldLength(tag);

                if (dataArray.Length > maxLength)
                {
                    dataArray = Helper.subArray(dataArray, 0, maxLength);
                }
                return new TLVField(tag, dataArray.Length, data, dataArray);
            }
            catch (Exception e)
            {
                // Any failure here, for example a null string or a tag without FnTagData, is
                // rethrown as CardProtocol with the original message.
                throw new FiscalCoreException(FiscalErrorEnum.CardProtocol, e.Message);
            }
        }

        public static TLVField Make(FnTag tag, DateTime date)
        {
            // Four bytes from Helper.toUnixTimestamp; Value keeps the DateTime.
            return new TLVField(tag, 4, date, Helper.uintToBytes(Helper.toUnixTimestamp(date)));
        }

        public static TLVField MakeFromBuffer(byte[] buffer, int offset, ushort size)
        {
            FnTag tag = (FnTag)Helper.bytesToUShort(buffer, offset);
            offset += 4;
            // size comes from the header and is checked against the bytes that follow it. Example:
            // in a 10-byte buffer, a field at 0 with size 8 leaves only 6 bytes after its header,
            // so this throws.
            if (offset > buffer.Length || size > buffer.Length - offset)
            {
                throw new FiscalCoreException(FiscalErrorEnum.CardProtocol, "Длина поля " + tag + " выходит за пределы записи: " + size);
            }
            FnFieldType fieldType = FnTagDataAttribute.GetFieldType(tag);
            // The minimum keeps data[0] and the Helper readers inside the copied array; a UINT32
            // field of 2 bytes throws.
            int minSize = GetMinDataSize(tag, fieldType);
            if (size < minSize)
            {
                throw new FiscalCoreException(FiscalErrorEnum.CardProtocol, "Длина поля " + tag + " не может быть меньше " + minSize + " байт, текущая длина - " + size);
            }
            object? value = null;
            byte[] data = new byte[size];
            Buffer.BlockCopy(buffer, offset, data, 0, size);

            // STLV tags do not reach this switch through FnRecord.MakeFieldFromBuffer, which sends
            // them to STLVField.
            switch (fieldType)
            {
                case FnFieldType.BYTE:
                    value = data[0];
                    break;
                case FnFieldType.STRING:
                    value = Encoding.UTF8.GetString(data);
                    break;
                case FnFieldType.BYTEARRAY:
                    // Value and Data are the same array here.
                    value = data;
                    break;
                case FnFieldType.BITMASK:
                    if (FnTagDataAttribute.GetFieldLength(tag) == 1)
                        value = data[0];
                    else
                        value = Helper.bytesToUShort(data);
                    break;
                case FnFieldType.UNIXTIME:
                    value = Helper.unixTimestampToDate(Helper.bytesToUInt(data));
                    break;
                case FnFieldType.UINT16:
                    value = Helper.bytesToUShort(data);
                    break;
                case FnFieldType.UINT32:
                    value = Helper.bytesToUInt(data);
                    break;
                case FnFieldType.VLN:
                    value = Helper.bytesToBigInteger(data);
                    break;
                case FnFieldType.FVLN:
                    value = Helper.bytesToBigDecimal(data);
                    break;
            }

            return new TLVField(tag, size, value!, data);
        }

        /// <summary>
        /// STRING, BYTEARRAY, VLN and FVLN accept 0 bytes.
        /// </summary>
        private static int GetMinDataSize(FnTag tag, FnFieldType fieldType)
        {
            switch (fieldType)
            {
                case FnFieldType.BYTE:
                    return 1;
                case FnFieldType.BITMASK:
                    return FnTagDataAttribute.GetFieldLength(tag) == 1 ? 1 : 2;
                case FnFieldType.UINT16:
                    return 2;
                case FnFieldType.UNIXTIME:
                case FnFieldType.UINT32:
                    return 4;
                default:
                    return 0;
            }
        }

        public FnTag Tag => tag;
        public object Value => value;
        public byte[] Data => data;
        public ushort Length => length;

        /// <summary>
        /// Takes over the tag, value and data of the source, sharing its array.
        /// </summary>
        public void CopyFrom(TLVField source)
        {
            tag = source.tag;
            value = source.value;
            data = source.data;
            length = source.Length;
        }
        
        public byte[] ToBytes()
        {
            List<byte> result = new();
            result.AddRange(Helper.ushortToBytes((ushort)tag));
            // Writes the stored length, which the Make and MakeFromBuffer paths set to the length
            // of data.
            result.AddRange(Helper.ushortToBytes(length));
            result.AddRange(data);
            return result.ToArray();
        }

        public ushort GetSize()
        {
            return (ushort)(length + FnRecord.FIELD_HEADER_SIZE);
        }

        public string ToString(string prefix)
        {
            return $"{prefix}{tag}: {value}";
        }

        public override string ToString()
        {
            return ToString(string.Empty);
        }
    }
}
