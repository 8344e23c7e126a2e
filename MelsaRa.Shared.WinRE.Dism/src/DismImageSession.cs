using MelsaRa.Shared.WinRE.Dism.Native;

namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// A DISM session on one image. After a change that DISM answers with "reload required" the
/// session is closed and opened again; when that fails a <see cref="DismSessionException"/> is
/// thrown although the change itself succeeded.
/// </summary>
internal sealed class DismImageSession : IDismImageSession
{
    /// <summary>ERROR_SUCCESS_REBOOT_REQUIRED as an HRESULT, which some DISM calls return instead of the plain code.</summary>
    private const int RebootRequiredHResult = unchecked((int)0x80070BC2);

    private readonly DismHost _host;
    private readonly string _imagePath;
    private readonly bool _cachePackageList;
    private readonly object _sync = new();
    /// <summary>
    /// Holds a list only when _cachePackageList is set; every change clears it.
    /// </summary>
    private IReadOnlyList<DismPackage>? _packages;
    /// <summary>
    /// Valid only while _open is true; Session throws ObjectDisposedException otherwise.
    /// </summary>
    private uint _session;
    private bool _open;

    internal DismImageSession(DismHost host, string imagePath, bool cachePackageList)
    {
        _host = host;
        _imagePath = imagePath;
        _cachePackageList = cachePackageList;
        // A failed open throws DismSessionException, so no object is returned.
        OpenNative();
    }

    /// <summary>
    /// Once any change needs a restart, this stays true for the life of the session.
    /// </summary>
    public bool RebootRequired { get; private set; }

    /// <summary>
    /// Reset at the start of each change, so it reflects only the latest one.
    /// </summary>
    public bool LastOperationRebootRequired { get; private set; }

    public IReadOnlyList<DismPackage> GetPackages()
    {
        // Every native call on this session runs under this lock, one at a time.
        lock (_sync)
        {
            if (_cachePackageList && _packages is not null)
            {
                return _packages;
            }

            _host.Check(DismNative.DismGetPackages(Session, out var pointer, out var count), "DismGetPackages");
            try
            {
                var packages = DismNative.ReadArray<DismNative.DismPackageNative>(pointer, count)
                    .Select(native => new DismPackage
                    {
                        PackageName = DismNative.ReadString(native.PackageName) ?? string.Empty,
                        PackageState = native.PackageState,
                        ReleaseType = native.ReleaseType,
                        InstallTime = native.InstallTime.ToDateTime(),
                    })
                    .ToArray();
                // Stored only when caching is on; otherwise every call asks DISM again.
                _packages = _cachePackageList ? packages : null;
                return packages;
            }
            finally
            {
                DismHost.Delete(pointer);
            }
        }
    }

    public DismPackageInfo GetPackageInfoByName(string packageName, bool extendedInfo = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageName);
        lock (_sync)
        {
            if (extendedInfo)
            {
                // Only a missing entry point falls back to the plain details; a DISM error from
                // the extended call still throws.
                try
                {
                    return ReadPackageInfo(packageName, DismNative.DismPackageIdentifier.Name, extended: true);
                }
                catch (EntryPointNotFoundException)
                {
                    // DismGetPackageInfoEx exists from Windows 10 on; older hosts give the plain details.
                }
            }

            return ReadPackageInfo(packageName, DismNative.DismPackageIdentifier.Name, extended: false);
        }
    }

    public DismPackageInfo GetPackageInfoByPath(string packagePath, bool ignoreCheck = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        lock (_sync)
        {
            var info = ReadPackageInfo(packagePath, DismNative.DismPackageIdentifier.Path, extended: false);
            // A package that does not apply throws with CBS_E_NOT_APPLICABLE unless ignoreCheck is
            // set.
            if (!ignoreCheck && !info.Applicable)
            {
                throw new DismLayerException($"The package {packagePath} is not applicable to the image.", DismNative.CBS_E_NOT_APPLICABLE);
            }

            return info;
        }
    }

    public void AddPackage(string packagePath, bool ignoreCheck, bool preventPending,
        IProgress<DismProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        lock (_sync)
        {
            // Read under the lock and before the native call, so a disposed session throws before
            // any work starts.
            var session = Session;
            Change(DismHost.RunWithProgress(progress, cancellationToken, (cancelEvent, callback) =>
                DismNative.DismAddPackage(session, packagePath, ignoreCheck, preventPending, cancelEvent, callback, IntPtr.Zero)), "DismAddPackage");
        }
    }

    public void RemovePackageByName(string packageName, IProgress<DismProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageName);
        lock (_sync)
        {
            var session = Session;
            Change(DismHost.RunWithProgress(progress, cancellationToken, (cancelEvent, callback) =>
                DismNative.DismRemovePackage(session, packageName, DismNative.DismPackageIdentifier.Name, cancelEvent, callback, IntPtr.Zero)), "DismRemovePackage");
        }
    }

    public void CommitImage(bool append, IProgress<DismProgress>? progress, CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            var session = Session;
            var flags = append ? DismNative.DISM_COMMIT_APPEND : DismNative.DISM_COMMIT_IMAGE;
            Change(DismHost.RunWithProgress(progress, cancellationToken, (cancelEvent, callback) =>
                DismNative.DismCommitImage(session, flags, cancelEvent, callback, IntPtr.Zero)), "DismCommitImage");
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // _open makes closing idempotent, so repeated Dispose calls reach DismCloseSession
            // only once.
            CloseNative();
        }

        // Called outside the session lock, so the host lock is never taken while this one is held.
        _host.Forget(this);
    }

    private uint Session
    {
        get
        {
            ObjectDisposedException.ThrowIf(!_open, this);
            return _session;
        }
    }

    /// <summary>Evaluates the HRESULT of a change: failure, restart need and session reload.</summary>
    private void Change(int result, string function)
    {
        // Every change, even a failed one, drops the cached list, so the next GetPackages rereads
        // the image.
        _packages = null;
        LastOperationRebootRequired = false;

        // Both the plain code and its HRESULT form mean success with a restart needed. The HRESULT
        // form is negative, so it must be handled before Check, which would throw on it.
        if (result == DismNative.ERROR_SUCCESS_REBOOT_REQUIRED || result == RebootRequiredHResult)
        {
            LastOperationRebootRequired = true;
            RebootRequired = true;
            return;
        }

        _host.Check(result, function);

        // Reached only after Check succeeded. If OpenNative throws, the change stands, but the
        // session stays closed and later calls throw ObjectDisposedException.
        if (result == DismNative.DISMAPI_S_RELOAD_IMAGE_SESSION_REQUIRED)
        {
            CloseNative();
            OpenNative();
        }
    }

    private DismPackageInfo ReadPackageInfo(string identifier, DismNative.DismPackageIdentifier kind, bool extended)
    {
        var session = Session;
        IntPtr pointer;
        if (extended)
        {
            _host.Check(DismNative.DismGetPackageInfoEx(session, identifier, kind, out pointer), "DismGetPackageInfoEx");
        }
        else
        {
            _host.Check(DismNative.DismGetPackageInfo(session, identifier, kind, out pointer), "DismGetPackageInfo");
        }

        try
        {
            DismNative.DismPackageInfoNative native;
            string? capabilityId = null;
            if (extended)
            {
                // The extended structure carries the plain details in Info, so one field mapping
                // serves both.
                var ex = System.Runtime.InteropServices.Marshal.PtrToStructure<DismNative.DismPackageInfoExNative>(pointer);
                native = ex.Info;
                capabilityId = DismNative.ReadString(ex.CapabilityId);
            }
            else
            {
                native = System.Runtime.InteropServices.Marshal.PtrToStructure<DismNative.DismPackageInfoNative>(pointer);
            }

            // A null array reads as zero entries whatever count DISM reports, so no read goes
            // through a null pointer.
            return new DismPackageInfo
            {
                PackageName = DismNative.ReadString(native.PackageName) ?? string.Empty,
                PackageState = native.PackageState,
                ReleaseType = native.ReleaseType,
                InstallTime = native.InstallTime.ToDateTime(),
                Applicable = native.Applicable != 0,
                Company = DismNative.ReadString(native.Company),
                DisplayName = DismNative.ReadString(native.DisplayName),
                Description = DismNative.ReadString(native.Description),
                InstallClient = DismNative.ReadString(native.InstallClient),
                ProductName = DismNative.ReadString(native.ProductName),
                ProductVersion = DismNative.ReadString(native.ProductVersion),
                RestartRequired = native.RestartRequired,
                SupportInformation = DismNative.ReadString(native.SupportInformation),
                CapabilityId = capabilityId,
                CustomProperties = DismNative.ReadArray<DismNative.DismCustomPropertyNative>(native.CustomProperty, native.CustomProperty == IntPtr.Zero ? 0 : native.CustomPropertyCount)
                    .Select(property => new DismCustomProperty(DismNative.ReadString(property.Name), DismNative.ReadString(property.Value), DismNative.ReadString(property.Path)))
                    .ToArray(),
                Features = DismNative.ReadArray<DismNative.DismFeatureNative>(native.Feature, native.Feature == IntPtr.Zero ? 0 : native.FeatureCount)
                    .Select(feature => new DismFeature(DismNative.ReadString(feature.FeatureName), feature.State))
                    .ToArray(),
                HasExtendedInfo = extended,
            };
        }
        finally
        {
            // Freed only after every string and array has been copied out.
            DismHost.Delete(pointer);
        }
    }

    private void OpenNative()
    {
        var result = DismNative.DismOpenSession(_imagePath, null, null, out var session);
        if (result < 0)
        {
            throw new DismSessionException(_host.DescribeFailure("DismOpenSession", result), result);
        }

        // _open is set only after success, so a failed open leaves the session closed.
        _session = session;
        _open = true;
    }

    private void CloseNative()
    {
        if (!_open)
        {
            return;
        }

        // Cleared before the native call, and the close result is ignored, so the session counts
        // as closed either way.
        _open = false;
        DismNative.DismCloseSession(_session);
    }
}
