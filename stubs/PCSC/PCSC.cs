// Stand-in for PCSC (pcsc-sharp, not served): the context, reader and enum members that
// 005_FiscalCore/src/Core/FN/SmartCardFacade.cs and 006 SmartCardFiscalModuleWrapper.cs use.
// There is no PC/SC service or smart-card reader on this machine: a context establishes, lists no
// readers, and connecting to any reader name throws UnknownReaderException.
using System;
using PCSC.Exceptions;

namespace PCSC
{
    /// <summary>PC/SC result codes (SCARD_E_* / SCARD_F_*).</summary>
    public enum SCardError
    {
        /// <summary>SCARD_F_COMM_ERROR: an internal communications error has been detected.</summary>
        CommError = unchecked((int)0x80100013),
        /// <summary>The same code under its other name.</summary>
        CommunicationError = CommError,
        /// <summary>SCARD_E_UNKNOWN_READER: the reader name is not recognized.</summary>
        UnknownReader = unchecked((int)0x80100009),
    }

    public enum SCardScope
    {
        System = 2,
    }

    public enum SCardShareMode
    {
        Shared = 2,
    }

    [Flags]
    public enum SCardProtocol
    {
        T0 = 1,
        T1 = 2,
    }

    public enum SCardReaderDisposition
    {
        Reset = 1,
    }

    public enum SCardAttribute
    {
        /// <summary>SCARD_ATTR_CHANNEL_ID: DWORD, high word the channel type, low word the channel number.</summary>
        ChannelId = 0x00020110,
    }

    public interface IContextFactory
    {
        ISCardContext Establish(SCardScope scope);
    }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();

        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
    }

    public interface ICardReader : IDisposable
    {
        bool IsConnected { get; }

        byte[] GetAttrib(SCardAttribute attributeId);

        void Reconnect(SCardShareMode mode, SCardProtocol preferredProtocol, SCardReaderDisposition initialExecution);

        /// <summary>Sends an APDU and returns the number of reply bytes written to receiveBuffer.</summary>
        int Transmit(byte[] sendBuffer, byte[] receiveBuffer);
    }

    public sealed class ContextFactory : IContextFactory
    {
        public static IContextFactory Instance { get; } = new ContextFactory();

        private ContextFactory()
        {
        }

        public ISCardContext Establish(SCardScope scope)
        {
            return new SCardContext();
        }
    }

    /// <summary>A resource-manager context on a machine without smart-card readers.</summary>
    internal sealed class SCardContext : ISCardContext
    {
        private bool disposed;

        public string[] GetReaders()
        {
            CheckDisposed();
            return new string[0];
        }

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            CheckDisposed();
            if (readerName == null)
                throw new ArgumentNullException(nameof(readerName));

            // No reader is attached, so every name is unknown.
            throw new UnknownReaderException(SCardError.UnknownReader, $"The specified reader name is not recognized: {readerName}");
        }

        public void Dispose()
        {
            disposed = true;
        }

        private void CheckDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(SCardContext));
        }
    }
}

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(SCardError error, string message) : base(message)
        {
            SCardError = error;
        }

        public SCardError SCardError { get; }
    }

    public class UnknownReaderException : PCSCException
    {
        public UnknownReaderException(SCardError error, string message) : base(error, message)
        {
        }
    }
}
