namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// A failure reported by the DISM API. <see cref="Exception.HResult"/> and <see cref="ErrorCode"/>
/// carry the HRESULT DISM returned; the message is DISM's last error text when it gave one.
/// </summary>
public class DismLayerException : Exception
{
    public DismLayerException(string message, int errorCode, Exception? innerException = null)
        : base(message, innerException)
    {
        HResult = errorCode;
    }

    /// <summary>The HRESULT DISM returned.</summary>
    public int ErrorCode => HResult;
}

/// <summary>DISM could not be initialized (DismInitialize failed or dismapi.dll is missing).</summary>
public class DismInitializationException : DismLayerException
{
    public DismInitializationException(string message, int errorCode, Exception? innerException = null)
        : base(message, errorCode, innerException)
    {
    }
}

/// <summary>A session could not be opened, or could not be reloaded after a change.</summary>
public class DismSessionException : DismLayerException
{
    public DismSessionException(string message, int errorCode, Exception? innerException = null)
        : base(message, errorCode, innerException)
    {
    }
}

/// <summary>An image could not be mounted.</summary>
public class DismMountException : DismLayerException
{
    public DismMountException(string message, int errorCode, Exception? innerException = null)
        : base(message, errorCode, innerException)
    {
    }
}
