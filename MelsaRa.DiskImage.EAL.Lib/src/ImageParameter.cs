/*
 * Owns one native image-parameter object, created through static factories against the shared
 * imageInterface. Thin setters and getters forward to native calls, casting enums to integers.
 * Factories return null instead of an instance when creation yields a zero handle. The handle is
 * destroyed at most once, by Dispose or the finalizer, after which IsValid reports false.
 */
using static MelsaRa.DiskImage.EAL.Lib.DiskImageEAL;
using static MelsaRa.DiskImage.EAL.Lib.NativeMethods;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public sealed class ImageParameter : IDisposable
    {
        internal nint parameterObject = IntPtr.Zero;

        /// <summary>
        /// Private, so instances come only from the factories, which have already rejected zero
        /// handles.
        /// </summary>
        private ImageParameter(nint parameterObject)
        {
            this.parameterObject = parameterObject;
        }

        public static ImageParameter? Create(ImageTypes imageType)
        {
            nint parameter = CreateImageParameterObject(imageInterface, (ushort)imageType);
            return parameter == IntPtr.Zero ? null : new ImageParameter(parameter);
        }

        public static ImageParameter? CreateForImage(string imageName, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
        {
            nint parameter = CreateImageParameterObjectForImage(imageInterface, (ushort)deviceType, imageName);
            return parameter == IntPtr.Zero ? null : new ImageParameter(parameter);
        }

        public bool IsValid => parameterObject != IntPtr.Zero;

        public ImageTypes GetIdentifier()
        {
            return (ImageTypes)GetImageParameterIdentifier(parameterObject);
        }

        public void SetFlags(ProcessingParameterFlag flags)
        {
            _ = SetImageParameterFlags(parameterObject, (uint)flags);
        }

        public void ClearFlags()
        {
            _ = ClearImageParameterFlags(parameterObject);
        }

        public ProcessingParameterFlag GetFlags()
        {
            return (ProcessingParameterFlag)GetImageParameterFlags(parameterObject);
        }

        /// <summary>
        /// Each list left as null is sent as a zero handle; the native result is returned as is.
        /// </summary>
        public bool SetImageObjects(DriveList? drives = null, VolumeList? volumes = null, RegionList? regions = null)
        {
            return SetImageParameterObjects(parameterObject,
                drives != null ? drives.diskImageObject : IntPtr.Zero,
                volumes != null ? volumes.diskImageObject : IntPtr.Zero,
                regions != null ? regions.diskImageObject : IntPtr.Zero);
        }

        public bool SetTargetSourceLinkage(TargetSourceLinkageList linkages)
        {
            return SetImageParameterTargetSourceLinkage(parameterObject, linkages.targetSourceLinkageList);
        }

        public bool SetTargetFormat(ImageFormat targetFormat)
        {
            return SetImageParameterTargetFormat(parameterObject, (uint)targetFormat);
        }

        public ImageFormat GetTargetFormat()
        {
            return (ImageFormat)GetImageParameterTargetFormat(parameterObject);
        }

        public bool SetTargetType(uint targetType)
        {
            return SetImageParameterTargetType(parameterObject, targetType);
        }

        public bool SetConvertInformation(string sourceImageName, string? sourcePassword = null, DeviceTypes sourceDeviceType = DeviceTypes.NativeFilesystemDevice)
        {
            return SetImageParameterConvertInformation(parameterObject, (ushort)sourceDeviceType, sourceImageName, sourcePassword);
        }

        public bool SetDriveToMount(ImageDrive imageDrive)
        {
            return SetImageParameterDriveToMount(parameterObject, imageDrive.diskImageObject);
        }

        /// <summary>
        /// driveLetter defaults to the null character when the caller gives none.
        /// </summary>
        public bool SetVolumeToMount(ImageVolume imageVolume, char driveLetter = '\0')
        {
            return SetImageParameterVolumeToMount(parameterObject, imageVolume.diskImageObject, driveLetter);
        }

        public bool SetDriveLetter(ImageVolume imageVolume, char driveLetter)
        {
            return SetImageParameterDriveLetter(parameterObject, imageVolume.diskImageObject, driveLetter);
        }

        public bool ClearLists(ImageParameterList what)
        {
            return ClearImageParameterLists(parameterObject, (ushort)what);
        }

        public void Dispose()
        {
            Release();
            // Suppresses finalization after Release, so the finalizer does not run Release a
            // second time.
            GC.SuppressFinalize(this);
        }

        ~ImageParameter()
        {
            Release();
        }

        /// <summary>
        /// Clears the field before destroying the handle, so a repeated call, such as Dispose
        /// called twice, finds zero and returns. Exceptions from the native destroy are swallowed.
        /// </summary>
        private void Release()
        {
            if (parameterObject == IntPtr.Zero) return;
            var handle = parameterObject;
            parameterObject = IntPtr.Zero;
            try
            {
                _ = DestroyImageParameterObject(imageInterface, handle);
            }
            catch
            {
                // ignore any error
            }
        }
    }
}
