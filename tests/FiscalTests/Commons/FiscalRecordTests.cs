/*
 * Round-trips a fiscal record with top-level and nested tag fields through its byte form, and
 * checks the length limits on building and parsing fields. The first test builds a typed record,
 * signs it, serializes it and parses the bytes back. It then compares the type, the re-serialized
 * bytes, the signature, the field count and a lookup inside the nested group.
 */
using Commons.Fiscal;
using Commons.Utils;
using Xunit;

namespace FiscalTests.Commons
{
    public class FiscalRecordTests
    {
        [Fact]
        public void RecordWithTlvAndStlvFieldsSurvivesBytes()
        {
            var date = new DateTime(2026, 3, 1, 12, 30, 0);
            var record = new FnRecord(FnRecordType.BILL)
                .Add(TLVField.Make(FnTag.BILL_AMOUNT, 12345m))
                .Add(TLVField.Make(FnTag.DATE_TIME, date))
                .Add(STLVField.Make(FnTag.SHIFT_SUMMARY_COUNTERS).Add(TLVField.Make(FnTag.SHIFT_NUMBER, (uint)7)));
            // The signature is set only after all fields are added, and the test expects the same
            // eight bytes back unchanged.
            record.SetSignature(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });

            var back = FnRecord.Deserialize(record.Serialize(), true);

            Assert.Equal(FnRecordType.BILL, back.Type);
            // Comparing the two serialized forms checks the whole encoding at once, nesting and
            // signature included, rather than field by field.
            Assert.Equal(record.Serialize(), back.Serialize());
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, back.Signature);
            // Three, not four: the shift number sits inside the nested group and does not count
            // among the record's top-level fields.
            Assert.Equal(3, back.Fields.Count);
            Assert.Equal(date, back.GetTLV(FnTag.DATE_TIME)!.Value);
            Assert.NotNull(back.GetSTLV(FnTag.SHIFT_SUMMARY_COUNTERS)?.GetTLV(FnTag.SHIFT_NUMBER));
        }

        [Fact]
        public void FieldLengthsAreChecked()
        {
            // A string over the tag's limit is cut; a byte array over it is refused.
            var serial = TLVField.Make(FnTag.FN_SERIAL_NUMBER, new string('9', 300));
            Assert.Equal(FnTagDataAttribute.GetFieldLength(FnTag.FN_SERIAL_NUMBER), serial.Length);
            Assert.Throws<FiscalCoreException>(() => TLVField.Make(FnTag.FN_SERIAL_NUMBER, new byte[300]));

            // A field whose declared size runs past the buffer is a protocol error, not a read out of range.
            byte[] bytes = TLVField.Make(FnTag.SHIFT_NUMBER, (uint)7).ToBytes();
            // The declared length is ten bytes more than the buffer holds, so parsing must stop
            // with the protocol error.
            Assert.Throws<FiscalCoreException>(() => TLVField.MakeFromBuffer(bytes, 0, (ushort)(bytes.Length + 10)));
        }
    }
}
