// Stand-in for the pcsc-sharp library and the PC/SC service (see README): only the members
// this program calls. The service, its readers and their cards are read from the device folder.
using System;
using PCSC.Utils;

namespace PCSC
{
    public enum SCardError
    {
        InvalidParameter = unchecked((int)0x80100004),
        UnknownReader = unchecked((int)0x80100009),
        NoSmartcard = unchecked((int)0x8010000C),
        NoService = unchecked((int)0x8010001D),
    }

    public class PCSCException : Exception
    {
        public PCSCException(SCardError error) : base(SCardHelper.StringifyError(error))
        {
            SCardError = error;
        }

        public SCardError SCardError { get; }
    }
}

namespace PCSC.Utils
{
    public static class SCardHelper
    {
        public static string StringifyError(SCardError error)
        {
            switch (error)
            {
            case SCardError.InvalidParameter:
                return "One or more of the supplied parameters could not be properly interpreted.";
            case SCardError.UnknownReader:
                return "The specified reader name is not recognized.";
            case SCardError.NoSmartcard:
                return "The operation requires a smart card, but no smart card is currently in the device.";
            case SCardError.NoService:
                return "The smart card resource manager is not running.";
            default:
                return "Unknown error.";
            }
        }
    }
}
