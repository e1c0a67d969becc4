/*
 * Defines a device exception that carries a numeric error code and takes its message from a lookup
 * of that code. Three subclasses add nothing but their own type, which lets a catch block tell
 * serial, command and software errors apart while reading the same ErrorCode.
 */
namespace Resto.Front.Api.DravoRia.Helpers
{
    using System;
    using Resto.Front.Api.DravoRia.TalnotixTypes;
    using Resto.Front.Api.Exceptions;

    /// <summary>
    /// The message is looked up by BrideZoErrorCodes.GetMessage from the same code kept in
    /// ErrorCode.
    /// </summary>
    [Serializable]
    internal class TalnotixException : DeviceException
    {
        public int ErrorCode { get; }

        public TalnotixException(int errorCode) : base(BrideZoErrorCodes.GetMessage(errorCode))
        {
            ErrorCode = errorCode;
        }
    }

    [Serializable]
    internal class EmpSerialException : TalnotixException
    {
        public EmpSerialException(int errorCode) : base(errorCode)
        {
        }
    }

    [Serializable]
    internal class EmpCommandException : TalnotixException
    {
        public EmpCommandException(int errorCode) : base(errorCode)
        {
        }
    }

    [Serializable]
    internal class EmpSoftwareException : TalnotixException
    {
        public EmpSoftwareException(int errorCode) : base(errorCode)
        {
        }
    }
}
