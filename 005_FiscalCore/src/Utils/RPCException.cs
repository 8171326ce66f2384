/*
 * Exception carrying a fiscal error code plus two extra integer codes. The extra codes are zero
 * unless passed in or copied from a FiscalCoreException.
 */
using Commons.Utils;
using System;

namespace FiscalCore.Utils
{
    public class RPCException : Exception
    {
        /// <summary>
        /// The message defaults to the enum name of the code.
        /// </summary>
        public RPCException(FiscalErrorEnum code) : base(code.ToString())
        {
			Code = code;
			ExtCode = 0;
			ExtCode2 = 0;
		}

		public RPCException(FiscalErrorEnum code, string message) : base(message)
		{
			Code = code;
			ExtCode = 0;
			ExtCode2 = 0;
		}

		public RPCException(FiscalErrorEnum code, string message, int extCode, int extCode2) : base(message)
		{
			Code = code;
			ExtCode = extCode;
			ExtCode2 = extCode2;
		}

		/// <summary>
		/// Keeps the wrapped exception's message and codes and sets it as the inner exception.
		/// </summary>
		public RPCException(FiscalCoreException e) : base(e.Message, e)
		{
			Code = e.Code;
			ExtCode = e.ExtCode;
			ExtCode2 = e.ExtCode2;
		}

		public FiscalErrorEnum Code { get; }

		public int ExtCode {  get; }

		public int ExtCode2 { get; }
	}
}
