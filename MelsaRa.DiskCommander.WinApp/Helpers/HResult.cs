/*
 * Wraps a 32-bit COM HRESULT: negative values count as failure, zero or positive as success, and
 * Exception turns the code into a .NET exception through Marshal.GetExceptionForHR.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

public struct HResult
{
    int _value;
    public int Value
    {
        get
        {
            return _value;
        }
    }

    public Exception Exception
    {
	    get
        {
            return Marshal.GetExceptionForHR(_value);
        }
    }

    public bool IsSuccess
    {
        get
        {
            return _value >= 0;
        }
    }

    public bool IsFailure
    {
        get
        {
            return _value < 0;
        }
    }
}
