using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// COM interop utilities for Windows Update Agent objects.
/// Activates Agent classes by their CLSIDs.
/// </summary>
internal static class WuaComObjects
{
    /// <summary>
    /// Creates a COM object by its class ID and casts it to the specified type.
    /// </summary>
    /// <typeparam name="T">Interface type that the COM object should implement</typeparam>
    /// <param name="classId">COM class ID of the object to create</param>
    /// <returns>COM object cast to the specified interface type</returns>
    /// <exception cref="COMException">Thrown when activation yields no object</exception>
    /// <exception cref="InvalidCastException">Thrown when the created object doesn't implement the requested interface</exception>
    internal static T Create<T>(Guid classId) where T : class
    {
        // throwOnError makes an unknown CLSID throw here instead of yielding a null type.
        var comObject = Activator.CreateInstance(Type.GetTypeFromCLSID(classId, throwOnError: true))
            ?? throw new COMException("The Windows Update Agent object could not be created.",
                unchecked((int)0x80240FFF));
        if (comObject is T typed)
            return typed;

        // The object was activated here, so on a failed cast it must be released before throwing
        // or it would stay alive.
        Release(comObject);
        throw new InvalidCastException($"The Windows Update Agent object {classId:B} does not implement {typeof(T).Name}.");
    }

    /// <summary>
    /// Releases a COM object when the runtime reports one, via
    /// <see cref="Marshal.FinalReleaseComObject"/>. Releasing an already-released or
    /// disconnected object surfaces as an invalid-COM-object or argument exception and
    /// is only logged.
    /// </summary>
    /// <param name="comObject">COM object to release, or null (no-op)</param>
    internal static void Release(object? comObject)
    {
        // Non-COM objects such as plain managed test doubles pass through untouched, since
        // FinalReleaseComObject would reject them.
        if (comObject is null || !Marshal.IsComObject(comObject))
            return;

        try
        {
            // FinalReleaseComObject drops every runtime reference at once, so no other holder may
            // keep using this wrapper afterwards.
            Marshal.FinalReleaseComObject(comObject);
        }
        catch (Exception ex) when (ex is InvalidComObjectException or ArgumentException)
        {
            // Already released or disconnected — exactly what this call wants.
            Internals.Log?.Debug("COM object already released: {0}", ex.Message);
        }
    }
}
