/*
 * Gives the current fiscal clock reading only after checking it against the stored document and
 * shift times. ReplaceFieldV1 rewrites a tree of binary tag fields: it renames some tags, drops
 * others, folds repeated taxation and quantity-vector fields into one bitmask field each, and adds
 * zeroed adjustment groups where they are missing. It rebuilds nested containers by calling itself
 * on each child. The two accumulator lists passed in are shared across the whole recursion, so a
 * value folded in one container also suppresses that tag in every later container.
 */
using Commons.Fiscal;
using Commons.Utils;
using FiscalCore.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace FiscalCore.Utils
{
    public static class FiscalHelper
    {
        /// <summary>
        /// Reads the clock from the fiscal core and validates it before returning. It throws
        /// FiscalCoreException if the time is earlier than the last document time. When
        /// validateShiftOpen is set and the shift is older than a day, it may run expired-shift
        /// processing first.
        /// </summary>
        public static DateTime Now(BaseFiscalModuleWrapper fiscalModule, bool validateShiftOpen)
        {
            var result = fiscalModule.FiscalCore.Now;
            SystemTimeHelper.ValidateDateTime(fiscalModule, result, validateShiftOpen);
            return result;
        }

        /// <summary>
        /// Returns the replacement field, or null to drop the field from its parent. taxSystems and
        /// calcItems are accumulators that the caller supplies and that persist across the
        /// recursive calls.
        /// </summary>
        public static IBinaryField ReplaceFieldV1(
            IBinaryField field,
            List<IBinaryField> fields,
            List<byte> taxSystems,
            List<byte> calcItems
        )
        {
            switch (field.Tag)
            {
                case FnTag.USER_TAXATION_TYPE:
                    {
                        // Once values have been collected, every later field with this tag returns
                        // null. Example: three USER_TAXATION_TYPE siblings. The first call gathers
                        // all three values into one TAXATION_TYPES field, and the second and third
                        // calls are dropped.
                        if (taxSystems.Count > 0)
                            return null;

                        foreach (IBinaryField tLVField in fields)
                            if (tLVField.Tag == field.Tag)
                                taxSystems.Add((byte)((TLVField)tLVField).Value);

                        var val2 = Helper.toBitmask(taxSystems.ToArray());
                        return TLVField.Make(FnTag.TAXATION_TYPES, (ushort)val2);
                    }
                case FnTag.QUANTITY_VECTOR:
                    {
                        if (calcItems.Count > 0)
                            return null;

                        foreach (IBinaryField binField in fields)
                            if (binField.Tag == field.Tag)
                                calcItems.Add((byte)((TLVField)binField).Value);

                        // Masking to the low 8 bits keeps the value in 0..255, so Convert.ToByte
                        // cannot overflow.
                        var val2 = 0xff & Helper.toBitmask(calcItems.ToArray());
                        return TLVField.Make(FnTag.SUBJECT_CALCULATION_SIGN, Convert.ToByte(val2));
                    }
                // Assumes the field holds a decimal value. The value is brought to scale 0 with
                // Helper.setScale and stored as a whole-number BigInteger under AMOUNT.
                case FnTag.KEYS_FN: return TLVField.Make(FnTag.AMOUNT, new BigInteger(Helper.setScale((decimal)((TLVField)field).Value, 0)));
                case FnTag.USER_TAX_MODE: return TLVField.Make(FnTag.AGENT_FLAG, Helper.toBitmask((int)(byte)((TLVField)field).Value));
                case FnTag.TAX_IDS: return TLVField.Make(FnTag.AGENT_SIGN_METHOD, (byte)Helper.toBitmask((int)(byte)((TLVField)field).Value));
                // These tags have no replacement and are removed from the output.
                case FnTag.PAYING_AGENT_OPERATION:
                case FnTag.PAYING_AGENT_PHONE:
                case FnTag.RECEIVE_OPERATOR_PHONE:
                case FnTag.MONEY_TRANSFER_OPERATOR_PHONE:
                case FnTag.MONEY_TRANSFER_OPERATOR_NAME:
                    return null;
            }

            // A container is rebuilt as a new STLVField. Each child is converted with its siblings
            // as the search list for folding, and children that return null are left out.
            if (field is STLVField nested)
            {
                var result = new STLVField(nested.Tag);
                foreach (var nestField in nested.Fields)
                {
                    var nestResult = ReplaceFieldV1(nestField, nested.Fields, taxSystems, calcItems);
                    if (nestResult != null)
                        result.Add(nestResult);
                }
                // Runs after the children are converted, so a USER_ADJUSTMENT that still lacks
                // either group gets one with zero rate/flag and zero sum.
                if (result.Tag == FnTag.USER_ADJUSTMENT)
                {
                    if (!result.HasField(FnTag.ADJUSTMENT_MONEY_FIELDS))
                    {
                        var args = STLVField.Make(FnTag.ADJUSTMENT_MONEY_FIELDS);
                        args.Add(TLVField.Make(FnTag.ADJUSTMENT_SUM_TAX_PLUS, (byte)0));
                        args.Add(TLVField.Make(FnTag.ADJUSTMENT_SUM_TAX_PLUS_VALUE, new BigInteger(0)));
                        result.Add(args);
                    }

                    if (!result.HasField(FnTag.ADJUSTMENT_FIELDS))
                    {
                        STLVField args = STLVField.Make(FnTag.ADJUSTMENT_FIELDS);
                        args.Add(TLVField.Make(FnTag.ADJUSTMENT_TAX_RATE, (byte)0));
                        args.Add(TLVField.Make(FnTag.ADJUSTMENT_SUM_TAX, new BigInteger(0)));
                        result.Add(args);
                    }
                }
                return result;
            }
            // Any other plain field is passed through as the same instance.
            return field;
        }
    }
}
