/*
 * Models one fiscal record as a 2-byte type, a 2-byte data length, a list of TLV and STLV fields
 * and an 8-byte signature, and converts it to and from bytes. Deserialize runs the private
 * constructor, which hands each offset to MakeFieldFromBuffer. That method reads the field header
 * and passes the field to STLVField or TLVField by the tag's declared type, and STLVField calls
 * back into it for nested fields. Add, Put and Remove edit the field list in place and return the
 * record for chaining. Serialize writes header, fields and signature in the order the constructor
 * reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Commons.Utils;


namespace Commons.Fiscal
{
    public class FnRecord
    {
        public const int SIGNATURE_SIZE  = 8;
        public const int HEADER_SIZE     = 4;
        public const int FIELD_HEADER_SIZE = 4;

        private readonly FnRecordType type;

        private readonly List<IBinaryField> fields = new List<IBinaryField>();
        private readonly byte[]             signature = new byte[SIGNATURE_SIZE];

        public FnRecord(FnRecordType type)
        {
            this.type = type;
        }

        /// <summary>
        /// The header length counts field bytes only. Example: with length 12 and two 6-byte
        /// fields, offset is 10 after the first and 10-4=6 is below 12. After the second, 16-4=12
        /// ends the loop, and with includeSignature the signature is taken from bytes 16 to 23.
        /// </summary>
        private FnRecord(byte[] buffer, bool includeSignature)
        {
            int signatureOffset = includeSignature ? SIGNATURE_SIZE : 0;
            
            type = (FnRecordType)Helper.bytesToUShort(buffer);
            ushort length = Helper.bytesToUShort(buffer, 2);
            
            int offset = HEADER_SIZE;

            if (buffer.Length > HEADER_SIZE + signatureOffset)
            {
                IBinaryField? field = MakeFieldFromBuffer(buffer, offset);

                while (field != null)
                {
                    fields.Add(field);
                    int fieldSize = field.GetSize();
                    offset += fieldSize;
                    if (offset-HEADER_SIZE >= length) break;
                    field = MakeFieldFromBuffer(buffer, offset);
                }
            }

            if (includeSignature)
            {
                // Needs 8 bytes after the last field; Buffer.BlockCopy throws ArgumentException if
                // fewer remain.
                Buffer.BlockCopy(buffer, offset, signature, 0, SIGNATURE_SIZE);
            }
        }

        public FnRecordType Type => type;
        public List<IBinaryField> Fields => fields;

        public byte[] Signature => signature;

        /// <summary>
        /// Reads fields back to back until a null field or the end of the buffer, with no length
        /// limit. One read is always tried, and it returns null when the offset is already at the
        /// end.
        /// </summary>
        public static IBinaryField[] ParseFields(byte[] buffer, int offset)
        {
            List<IBinaryField> results = new List<IBinaryField>();

            do
            {
                IBinaryField? field = MakeFieldFromBuffer(buffer, offset);
                if (field == null) break;
                results.Add(field);
                offset += field.GetSize();
            } while (offset < buffer.Length);

            return results.ToArray();
        }

        /// <summary>
        /// Returns null when fewer than 4 bytes remain or the tag is 0, so zero padding ends a
        /// field list. A tag with no FnTagData member makes GetFieldType throw
        /// KeyNotFoundException, which is not caught here.
        /// </summary>
        public static IBinaryField? MakeFieldFromBuffer(byte[] buffer, int offset)
        {
            if (buffer == null || buffer.Length - offset < FIELD_HEADER_SIZE)
            {
                return null;
            }

            FnTag fieldTag = (FnTag)Helper.bytesToUShort(buffer, offset);
            if (fieldTag == 0) return null;

            ushort size = Helper.bytesToUShort(buffer, offset + 2);

            if (FnFieldType.STLV == FnTagDataAttribute.GetFieldType(fieldTag))
            {
                return STLVField.MakeFromBuffer(buffer, offset, size);
            }
            else
            {
                return TLVField.MakeFromBuffer(buffer, offset, size);
            }
        }

        public static FnRecord Deserialize(byte[] data)
        {
            return new FnRecord(data, false);
        }

        public static FnRecord Deserialize(byte[] data, bool includeSignature)
        {
            return new FnRecord(data, includeSignature);
        }

        public FnRecord Add(IBinaryField field)
        {
            fields.Add(field);
            return this;
        }

        /// <summary>
        /// Replaces the first field with the same tag in its position, or appends. Add instead
        /// keeps duplicates, which GetTLVs returns in order.
        /// </summary>
        public FnRecord Put(IBinaryField field)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].Tag == field.Tag)
                {
                    fields[i] = field;
                    return this;
                }
            }
            fields.Add(field);
            return this;
        }

        public FnRecord Remove(FnTag tag)
        {
            // Removes only the first match. The break is needed because changing the list during
            // foreach throws InvalidOperationException on the next step.
            foreach (IBinaryField f in fields)
            {
                if (f.Tag == tag)
                {
                    fields.Remove(f);
                    break;
                }
            }
            return this;
        }

        public TLVField? GetTLV(FnTag tag)
        {
            return fields.OfType<TLVField>().FirstOrDefault(f => f.Tag == tag);
        }

        public TLVField[] GetTLVs(FnTag tag)
        {
            return fields.OfType<TLVField>().Where(f => f.Tag == tag).ToArray();
        }

        public STLVField? GetSTLV(FnTag tag)
        {
            return fields.OfType<STLVField>().FirstOrDefault(f => f.Tag == tag);
        }

        public bool HasField(FnTag tag)
        {
            return fields.Any(f => f.Tag == tag);
        }

        /// <summary>
        /// Merges a section's fields into the record through Put, unlike STLVField.SetFields, which
        /// replaces the whole list.
        /// </summary>
        public void SetFields(STLVField source)
        {
            foreach (IBinaryField field in source.Fields)
            {
                Put(field);
            }
        }

        public void SetSignature(byte[] data, int offset = 0)
        {
            Buffer.BlockCopy(data, offset, signature, 0, SIGNATURE_SIZE);
        }

        public void ResetSignature()
        {
            for (int i = 0; i < SIGNATURE_SIZE; i++)
                signature[i] = 0;
        }

        public byte[] Serialize()
        {
            return Serialize(true, true);
        }

        public byte[] Serialize(bool writeHeader, bool writeSignature)
        {
            // The sum is cast to ushort, so it wraps above 65535. Two 6-byte fields give a header
            // length of 12 and, with header and signature, 24 bytes in all.
            ushort dataLength = (ushort)fields.Sum(f => f.GetSize());

            List<byte> result = new List<byte>();

            try
            {
                if (writeHeader)
                {
                    result.AddRange(Helper.ushortToBytes((ushort)type));
                    result.AddRange(Helper.ushortToBytes(dataLength));
                }
                foreach (IBinaryField field in fields)
                {
                    result.AddRange(field.ToBytes());
                }

                if (writeSignature)
                {
                    result.AddRange(signature);
                }

                return result.ToArray();
            }
            catch (Exception e)
            {
                // Any failure while writing is reported as CardProtocol; the original exception is
                // not passed on.
                throw new FiscalCoreException(FiscalErrorEnum.CardProtocol);
            }
        }

    }
}
