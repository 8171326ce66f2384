/*
 * Represents a nested section field: a tag, a 2-byte length and a list of child fields, each
 * either a TLVField or another section. MakeFromBuffer reads children through
 * FnRecord.MakeFieldFromBuffer, which can recurse back into it. ToBytes writes the tag, the summed
 * child length and each child's bytes, so the length is always computed from the current children
 * rather than stored.
 */
using System.Collections.Generic;
using System.Linq;
using Commons.Utils;

namespace Commons.Fiscal
{
    public class STLVField: IBinaryField
    {
        private FnTag tag;

        public static STLVField Make(FnTag tag)
        {
            return new STLVField(tag);
        }

        private readonly List<IBinaryField> fields = new List<IBinaryField>();

        public STLVField(FnTag tag)
        {
            this.tag = tag;
        }

        public FnTag Tag => tag;

        public List<IBinaryField> Fields => fields;

        /// <summary>
        /// size is the data length from the header, excluding the 4 header bytes. Example: children
        /// of 6 and 8 bytes give size 14. After the first child, 6 is below 14; after the second,
        /// the loop ends, and GetSize later reports 18.
        /// </summary>
        public static IBinaryField MakeFromBuffer(byte[] buffer, int offset, ushort size)
        {
            STLVField result = new STLVField((FnTag)Helper.bytesToUShort(buffer, offset));
            // A size of 4 or less yields an empty section without reading further.
            if (size <= FnRecord.FIELD_HEADER_SIZE) return result;
            
            offset += FnRecord.FIELD_HEADER_SIZE;
            int length = 0;

            do
            {
                IBinaryField? field = FnRecord.MakeFieldFromBuffer(buffer, offset);
                // The loop also stops at a null child, such as a zero tag, or at the end of the
                // buffer.
                if (field == null) break;

                result.Add(field);
                length += field.GetSize();
                offset += field.GetSize();
            } while (offset < buffer.Length && length < size);

            return result;
        }

        public STLVField Add(IBinaryField? field)
        {
            if (field == null) return this;
            fields.Add(field);
            return this;
        }

        /// <summary>
        /// Same rule as FnRecord.Put: replace the first child with the same tag in place, or
        /// append.
        /// </summary>
        public STLVField Put(IBinaryField field)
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

        public void Remove(FnTag tag)
        {
            // Iterates over a copy so that every child with the tag can be removed without
            // breaking the enumeration.
            foreach (var field in fields.ToArray())
            {
                if (field.Tag == tag)
                {
                    fields.Remove(field);
                }
            }
        }
        
        public byte[] ToBytes()
        {
            List<byte> result = new();
            result.AddRange(Helper.ushortToBytes((ushort)tag));
            result.AddRange(Helper.ushortToBytes(GetLength()));
            foreach (var field in fields)
            {
                result.AddRange(field.ToBytes());
            }

            return result.ToArray();
        }

        private ushort GetLength()
        {
            // Cast to ushort, so children totalling over 65535 bytes wrap.
            return (ushort)fields.Sum(f => f.GetSize());
        }

        public ushort GetSize()
        {
            return (ushort)(GetLength() + FnRecord.FIELD_HEADER_SIZE);
        }

        public bool HasField(FnTag tag)
        {
            return fields.Any(f => f.Tag == tag);
        }

        public void SetFields(IBinaryField[] newFields)
        {
            fields.Clear();
            fields.AddRange(newFields);
        }

        public TLVField? GetTLV(FnTag tag)
        {
            return fields.OfType<TLVField>().FirstOrDefault(f => f.Tag == tag);
        }

        public STLVField? GetSTLV(FnTag tag)
        {
            return fields.OfType<STLVField>().FirstOrDefault(f => f.Tag == tag);
        }

        /// <summary>
        /// Each nesting level adds one tab before its child lines.
        /// </summary>
        public string ToString(string prefix)
        {
            
            string fieldsS = string.Join("\n", fields.Select(t => t.ToString(prefix + "\t")));
            return $"{prefix}{tag}:\n{fieldsS}";
        }

        public override string ToString()
        {
            return ToString(string.Empty);
        }
    }
}
