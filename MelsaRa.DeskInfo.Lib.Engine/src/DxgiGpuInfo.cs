/*
 * Enumerates hardware graphics adapters through DXGI and returns their description, vendor id,
 * dedicated and shared memory sizes, and LUID. GetAdapters creates a DXGI factory and requests
 * adapters by increasing index until DXGI reports none remain. It reads each adapter's
 * DXGI_ADAPTER_DESC1 and leaves out software adapters. The COM interfaces are declared by hand,
 * with placeholder methods so each called method lands on its real vtable slot. Every COM object
 * obtained is released in a finally block, and an exception ends enumeration while keeping the
 * adapters already collected.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MelsaRa.DeskInfo.Lib.Engine
{
    /// <summary>
    /// Minimal DXGI adapter enumeration to read the real VRAM size
    /// (<c>DXGI_ADAPTER_DESC1.DedicatedVideoMemory</c>).
    /// WMI's Win32_VideoController.AdapterRAM is a uint32 and wraps at 4096 MB,
    /// so GPUs with more than 4 GB VRAM are misreported by that source.
    /// </summary>
    internal static class DxgiGpuInfo
    {
        /// <summary>
        /// Flag bit in DXGI_ADAPTER_DESC1.Flags marking a software adapter; adapters with it set
        /// are not added to the result.
        /// </summary>
        private const uint DXGI_ADAPTER_FLAG_SOFTWARE = 0x2;
        /// <summary>
        /// HRESULT returned by EnumAdapters1 once the index passes the last adapter; the unchecked
        /// cast keeps the high-bit code as a negative int so it compares with the PreserveSig
        /// return value.
        /// </summary>
        private const int DXGI_ERROR_NOT_FOUND        = unchecked((int)0x887A0002);

        /// <summary>
        /// The Unicode charset makes Description a fixed 128-WCHAR array, and the nuint fields take
        /// pointer size like the native SIZE_T, so the layout holds in both 32- and 64-bit
        /// processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DXGI_ADAPTER_DESC1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Description;
            public uint VendorId;
            public uint DeviceId;
            public uint SubSysId;
            public uint Revision;
            public nuint DedicatedVideoMemory;
            public nuint DedicatedSystemMemory;
            public nuint SharedSystemMemory;
            /// <summary>
            /// LUID is two 32-bit halves with 4-byte alignment; combining them into one long keeps
            /// the value usable as-is for D3DKMT calls that take the same LUID.
            /// </summary>
            public uint AdapterLuidLow;
            /// <summary>
            /// The high half is signed and the low half unsigned, so when they are combined the low
            /// half widens without sign extension.
            /// </summary>
            public int AdapterLuidHigh;
            public uint Flags;
        }

        /// <summary>
        /// Methods of an InterfaceIsIUnknown interface are bound by declaration order, so the
        /// underscore placeholders stand in for the inherited IDXGIObject and IDXGIAdapter slots
        /// and must never be called; they only put GetDesc1 at its real position.
        /// </summary>
        [ComImport]
        [Guid("29038f61-3839-4626-91fd-086879011a05")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIAdapter1
        {
            void _SetPrivateData();
            void _SetPrivateDataInterface();
            void _GetPrivateData();
            void _GetParent();
            void _EnumOutputs();
            void _GetDesc();
            void _CheckInterfaceSupport();

            /// <summary>
            /// PreserveSig returns the HRESULT as an int instead of throwing, so a failed GetDesc1
            /// only skips that adapter.
            /// </summary>
            [PreserveSig]
            int GetDesc1(out DXGI_ADAPTER_DESC1 desc);
        }

        /// <summary>
        /// Follows the same slot-ordering rule as IDXGIAdapter1: nine placeholders come before
        /// EnumAdapters1, and removing or reordering any of them would call a different native
        /// method.
        /// </summary>
        [ComImport]
        [Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIFactory1
        {
            void _SetPrivateData();
            void _SetPrivateDataInterface();
            void _GetPrivateData();
            void _GetParent();
            void _EnumAdapters();
            void _MakeWindowAssociation();
            void _GetWindowAssociation();
            void _CreateSwapChain();
            void _CreateSoftwareAdapter();

            [PreserveSig]
            int EnumAdapters1(uint adapter, out IDXGIAdapter1 ppAdapter);

            [PreserveSig]
            int IsCurrent();
        }

        /// <summary>
        /// The factory comes back as a plain object; GetAdapters pattern-matches it to
        /// IDXGIFactory1 before any call.
        /// </summary>
        [DllImport("dxgi.dll", EntryPoint="CreateDXGIFactory1", ExactSpelling=true)]
        private static extern int CreateDXGIFactory1(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object factory);

        /// <summary>
        /// Managed copy of the DXGI_ADAPTER_DESC1 fields that callers use, with memory sizes
        /// widened to ulong and the LUID packed into one long.
        /// </summary>
        internal sealed class Adapter
        {
            public string Description        = string.Empty;
            public ulong  DedicatedVideoMemory;
            public ulong  SharedSystemMemory;
            public uint   VendorId;
            public long   AdapterLuid;
        }

        internal static List<Adapter> GetAdapters()
        {
            var result = new List<Adapter>();
            object? factoryObj = null;
            try
            {
                var guid = typeof(IDXGIFactory1).GUID;
                // A failed HRESULT, or an object that is not an IDXGIFactory1, returns an empty
                // list; the outer finally still releases factoryObj if it was set.
                if (CreateDXGIFactory1(ref guid, out factoryObj) != 0 || factoryObj is not IDXGIFactory1 factory)
                    return result;

                uint index = 0;
                while (true)
                {
                    IDXGIAdapter1? adapter = null;
                    try
                    {
                        int hr = factory.EnumAdapters1(index, out adapter);
                        // A null adapter also ends the loop, so the nonzero-HRESULT branch below
                        // runs only when DXGI handed back an adapter together with a failure code.
                        if (hr == DXGI_ERROR_NOT_FOUND || adapter == null)
                            break;
                        if (hr != 0)
                        {
                            // The index is advanced here because continue skips the increment at
                            // the end of the loop; the finally still releases the adapter first.
                            index++;
                            continue;
                        }

                        if (adapter.GetDesc1(out var desc) == 0)
                        {
                            // Skip the zero-VRAM software (WARP) adapter
                            if ((desc.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) == 0)
                            {
                                // LUID example: AdapterLuidHigh 1 and AdapterLuidLow 5 give
                                // 0x0000000100000005. The description is never null and is trimmed
                                // of surrounding whitespace.
                                result.Add(new Adapter
                                {
                                    Description             = (desc.Description ?? string.Empty).Trim(),
                                    DedicatedVideoMemory    = desc.DedicatedVideoMemory.ToUInt64(),
                                    SharedSystemMemory      = desc.SharedSystemMemory.ToUInt64(),
                                    VendorId                = desc.VendorId,
                                    AdapterLuid             = ((long)desc.AdapterLuidHigh << 32) | desc.AdapterLuidLow
                                });
                            }
                        }
                    }
                    finally
                    {
                        // Runs on break and continue as well, so each adapter wrapper is released
                        // in the same loop pass that obtained it.
                        if (adapter != null)
                            Marshal.ReleaseComObject(adapter);
                    }
                    index++;
                }
            }
            catch
            {
                // Best effort: callers keep their WMI fallback when this yields nothing
            }
            finally
            {
                // Also releases an object that failed the IDXGIFactory1 cast.
                if (factoryObj != null)
                    Marshal.ReleaseComObject(factoryObj);
            }
            return result;
        }
    }
}
