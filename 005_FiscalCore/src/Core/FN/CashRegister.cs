/*
 * Keeps the register's cash balance in two parts: `cash`, changed by deposit and withdrawal
 * operations, and `cashFiscal`, set from fiscal data or by the fiscal deposit and withdrawal
 * calls. `Cash` reports the sum of the two. Every method that changes state takes `registerLock`
 * and then calls `SaveState`, which writes all fields as one JSON object under the
 * "cashRegisterState" preference. The constructor reads that object back. Deposit and withdrawal
 * operations validate first, update the counters, save, and only then print a document.
 * `CloseShift` resets the per-shift figures, and `ExecuteLocked` lets outside code run under the
 * same lock.
 */
using Commons.Fiscal;
using Commons.Utils;
using FiscalCore.RPC.Handlers.Internal;
using FiscalCore.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Numerics;

namespace FiscalCore.Core.FN
{
    public class CashRegister
    {
        /// <summary>
        /// Module that supplies preferences, the clock, the payment manager and the shift number,
        /// and that is handed to every printed document.
        /// </summary>
        private readonly BaseFiscalModuleWrapper fiscalModule;
        /// <summary>
        /// Guards every field below. All mutating methods and `ExecuteLocked` take it, so a
        /// validation and the change that follows it cannot interleave with another thread.
        /// </summary>
        private readonly object registerLock = new object();
        /// <summary>
        /// Per-shift totals and counts for operator deposits and withdrawals. `CloseShift` zeroes
        /// them, and the second `ReSyncCash` overload overwrites them.
        /// </summary>
        private BigInteger depositedAmount = BigInteger.Zero;
        private BigInteger withdrawnAmount = BigInteger.Zero;
        /// <summary>
        /// Cash portion taken from fiscal data (`ReSyncCash`) or from `DepositCashFiscal` and
        /// `WithdrawCashFiscal`. `CloseShift` folds it into `cash` or zeroes it.
        /// </summary>
        private BigInteger cashFiscal = BigInteger.Zero;
        private BigInteger cash = BigInteger.Zero;
        private int depositOperations = 0;
        private int withdrawOperations = 0;

        public CashRegister(BaseFiscalModuleWrapper fiscalModule)
        {
            this.fiscalModule = fiscalModule;
            // If any read throws, the exception is swallowed. Fields read before the failure keep
            // their loaded values and the rest stay zero, so a missing or damaged saved state
            // starts an empty register.
            try
            {
                JObject cashRegisterState = fiscalModule.Preferences.GetJObject("cashRegisterState");
                depositOperations = Helper.getInt(cashRegisterState, "depositOperations");
                withdrawOperations = Helper.getInt(cashRegisterState, "withdrawOperations");
                depositedAmount = Helper.parseBigInteger(Helper.getString(cashRegisterState, "depositedAmount"));
                withdrawnAmount = Helper.parseBigInteger(Helper.getString(cashRegisterState, "withdrawnAmount"));
                cash = Helper.parseBigInteger(Helper.getString(cashRegisterState, "cash"));
                cashFiscal = Helper.parseBigInteger(Helper.getString(cashRegisterState, "cashFiscal"));
            }
            catch (Exception ex) { }
        }

        public BigInteger DepositedAmount
        {
            get
            {
                return depositedAmount;
            }
        }

        public BigInteger WithdrawnAmount
        {
            get
            {
                return withdrawnAmount;
            }
        }

        public int DepositOperations
        {
            get
            {
                return depositOperations;
            }
        }

        public int WithdrawOperations
        {
            get
            {
                return withdrawOperations;
            }
        }

        public BigInteger Cash
        {
            get
            {
                // The balance checked by withdrawals. For example, cash 500 and cashFiscal 1200
                // report 1700.
                return cash + cashFiscal;
            }
        }

        /// <summary>
        /// Rejects zero and negative amounts. This runs inside the locked deposit methods before
        /// anything changes, so a rejected deposit leaves the state and counters untouched.
        /// </summary>
        public void ValidateDeposit(BigInteger amount)
        {
            if (amount.CompareTo(BigInteger.Zero) <= 0)
            {
                throw new FiscalCoreException(FiscalErrorEnum.OPERATION_VALIDATION_FAILURE, "Сумма пополнения не должна быть нулевой или отрицательной");
            }
        }

        public void ValidateWithdrawal(BigInteger amount)
        {
            if (amount.CompareTo(BigInteger.Zero) <= 0)
            {
                throw new FiscalCoreException(FiscalErrorEnum.OPERATION_VALIDATION_FAILURE, "Сумма изъятия не должна быть нулевой или отрицательной");
            }
            // Compares against the combined balance, not `cash` alone. With cash 0 and cashFiscal
            // 1000, a withdrawal of 300 passes and leaves cash at -300 while Cash reports 700.
            if (Cash.CompareTo(amount) < 0)
            {
                throw new FiscalCoreException(FiscalErrorEnum.OPERATION_VALIDATION_FAILURE, "Невозможно изъять сумму " + Helper.toMoneyPrintable(amount) + ", сумма в кассе " + Helper.toMoneyPrintable(Cash));
            }
        }

        /// <summary>
        /// Adjusts only the fiscal portion. No counter changes and nothing is printed.
        /// </summary>
        public void DepositCashFiscal(BigInteger amount)
        {
            lock (registerLock)
            {
                ValidateDeposit(amount);
                cashFiscal += amount;
                SaveState();
            }
        }

        public void WithdrawCashFiscal(BigInteger amount)
        {
            lock (registerLock)
            {
                ValidateWithdrawal(amount);
                cashFiscal -= amount;
                SaveState();
            }
        }

        public void DepositCashOperation(BigInteger amount)
        {
            lock (registerLock)
            {
                // The time is read before validation. If the clock call throws, nothing has been
                // changed yet.
                DateTime currentDate = FiscalHelper.Now(fiscalModule, true);
                ValidateDeposit(amount);
                depositOperations++;
                depositedAmount += amount;
                cash += amount;
                SaveState();
                Core.Printer.DocumentTemplates.PrintDeposit(fiscalModule, this, amount, currentDate);
            }
        }
        public void WithdrawCashOperation(BigInteger amount, bool? executePosWithdrawal)
        {
            lock (registerLock)
            {
                DateTime currentDate = FiscalHelper.Now(fiscalModule, true);
                ValidateWithdrawal(amount);
                string posWithdrawalResponse = null;
                // A null choice means "ask". The operator is prompted only when the payment
                // manager supports withdrawal; otherwise no terminal withdrawal is made.
                if (executePosWithdrawal == null)
                {
                    if (fiscalModule.PaymentManager.IsWithdrawalSupported())
                    {
                        executePosWithdrawal = TrayHandler.RequestUserYesNo("Хотите изъять через терминал?");
                    } else
                    {
                        executePosWithdrawal = false;
                    }
                        
                }
                bool posWithdrawalCompleted = false;
                if ((bool)executePosWithdrawal)
                {
                    posWithdrawalCompleted = fiscalModule.PaymentManager.WithdrawCash(false, amount, out posWithdrawalResponse);
                }
                // The counters and balance change whatever the terminal returned. The terminal's
                // response text only travels into the printed document.
                withdrawOperations++;
                withdrawnAmount += amount;
                cash -= amount;
                SaveState();
                uint shiftNumber = 0;
                // A failure to read the shift number is ignored, and 0 is printed instead.
                try
                {
                    shiftNumber = fiscalModule.GetShiftNumber();
                } catch { }
                Core.Printer.DocumentTemplates.PrintWithdrawal(fiscalModule, this, amount, shiftNumber, currentDate, posWithdrawalResponse, false);
                if (posWithdrawalCompleted)
                {
                    Core.Printer.DocumentTemplates.PrintWithdrawal(fiscalModule, this, amount, shiftNumber, currentDate, posWithdrawalResponse, false);
                }
            }
        }

        /// <summary>
        /// Recomputes the fiscal portion from the CORRECT_CASH structure as CASH +
        /// SELL_RETURN_ADJUSTMENT − BUY_RETURN − BUY_RETURN_ADJUSTMENT. A missing part counts as
        /// zero. For example, CASH 10000 and BUY_RETURN 2000 with the rest absent give 8000. If
        /// several CORRECT_CASH fields are present, the last one wins. If none is present, nothing
        /// changes or is saved.
        /// </summary>
        public void ReSyncCash(List<IBinaryField> fields)
        {
            lock (registerLock)
            {
                BigInteger? dataCash = null;
                foreach (IBinaryField item in fields)
                {
                    if (item.Tag == FnTag.CORRECT_CASH)
                    {
                        STLVField data = (STLVField)item;
                        dataCash = ProcessCash(data, FnTag.CASH, 1);
                        dataCash += ProcessCash(data, FnTag.BUY_RETURN, -1);
                        dataCash += ProcessCash(data, FnTag.BUY_RETURN_ADJUSTMENT, -1);
                        dataCash += ProcessCash(data, FnTag.SELL_RETURN_ADJUSTMENT, 1);
                    }
                }
                if (dataCash != null)
                {
                    cashFiscal = (BigInteger)dataCash;
                    SaveState();
                }
            }
        }

        /// <summary>
        /// Replaces the fiscal portion and clears `cash`, so Cash equals `cashValue` afterwards.
        /// The operation counters are reset only when the matching amount is zero or negative;
        /// otherwise they keep their current values.
        /// </summary>
        public void ReSyncCash(BigInteger cashValue, BigInteger deposited, BigInteger withdrawn)
        {
            lock (registerLock)
            {
                cashFiscal = cashValue;
                cash = 0;
                depositedAmount = deposited;
                if (deposited <= 0)
                {
                    depositOperations = 0;
                }
                withdrawnAmount = withdrawn;
                if (withdrawn <= 0)
                {
                    withdrawOperations = 0;
                }
                SaveState();
            }
        }

        /// <summary>
        /// Reads CASH_AMOUNT_ARRAY inside the given sub-structure. It returns the amount with the
        /// sign chosen by `diff` (positive keeps it, anything else negates it), or 0 when either
        /// level is absent.
        /// </summary>
        private BigInteger ProcessCash(STLVField stlv, FnTag tag, int diff)
        {
            STLVField stlvField = stlv.GetSTLV(tag);
            if (stlvField != null)
            {
                TLVField cashField = stlvField.GetTLV(FnTag.CASH_AMOUNT_ARRAY);
                if (cashField != null) {
                    BigInteger amount = (BigInteger)cashField.Value;
                    return diff > 0 ? amount : -amount;
                }
            }
            return 0;
        }

        /// <summary>
        /// Ends a shift. Returns the printed withdrawal document when an automatic withdrawal was
        /// printed, otherwise null.
        /// </summary>
        public string CloseShift(uint shiftNumber, DateTime date)
        {
            lock (registerLock)
            {
                string result = null;
                // The total is taken before any field is cleared. Both branches below start from
                // it.
                BigInteger totalCash = cash + cashFiscal;
                // On automatic withdrawal, the whole positive total goes to the payment manager. A
                // failure's message is printed in place of the terminal answer, and the balance
                // ends at zero either way. A zero or negative total prints nothing.
                if (fiscalModule.AutoWithdrawalOnZReport)
                {
                    cash = 0;
                    if (totalCash.CompareTo(BigInteger.Zero) > 0)
                    {
                        string globalOperationAnswer;
                        try
                        {
                            fiscalModule.PaymentManager.WithdrawCash(true, totalCash, out globalOperationAnswer);
                        }
                        catch (Exception ex)
                        {
                            globalOperationAnswer = "Ошибка автоматической выплаты: " + ex.Message;
                        }
                        result = Core.Printer.DocumentTemplates.PrintWithdrawal(fiscalModule, this, totalCash, shiftNumber, date, globalOperationAnswer, true);
                    }
                }
                else
                {
                    // Carries the whole balance into `cash`. Because `cashFiscal` is zeroed below,
                    // Cash is unchanged. For example, cash 300 and cashFiscal 700 become cash 1000
                    // and cashFiscal 0.
                    cash = totalCash;
                }
                // Per-shift counters and the fiscal portion are reset in both branches.
                withdrawnAmount = BigInteger.Zero;
                depositedAmount = BigInteger.Zero;
                depositOperations = 0;
                withdrawOperations = 0;
                cashFiscal = BigInteger.Zero;
                SaveState();
                return result;
            }
        }

        private void SaveState()
        {
            try
            {
                // BigInteger values are stored as decimal strings, the form the constructor parses
                // back. The counters are stored as plain numbers.
                JObject cashRegisterState = new JObject()
                {
                    ["depositOperations"] = depositOperations,
                    ["withdrawOperations"] = withdrawOperations,
                    ["depositedAmount"] = depositedAmount.ToString(),
                    ["withdrawnAmount"] = withdrawnAmount.ToString(),
                    ["cash"] = cash.ToString(),
                    ["cashFiscal"] = cashFiscal.ToString()
                };
                fiscalModule.Preferences.Set("cashRegisterState", cashRegisterState);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Runs the callback while holding the register lock. The C# lock is re-entrant, so the
        /// callback may call this object's locked methods on the same thread without deadlocking.
        /// </summary>
        public void ExecuteLocked(Action callback)
        {
            lock (registerLock)
            {
                callback();
            }
        }
    }
}
