/*
 * Determines the machine's native processor architecture and bitness from GetNativeSystemInfo, and
 * the CPU vendor from the first processor's registry identifier string. The constructor runs the
 * architecture probe first and the vendor probe second. The results stay fixed in properties with
 * private setters. IsRunningEmulatedOnARM combines the two sources, and an exception from either
 * probe resets all three properties to Unknown.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.DeskInfo.Lib.Engine
{
    internal sealed class CpuModelReader
    {

        /// <summary>
        /// Sequential layout follows the native SYSTEM_INFO field order, and the IntPtr fields take
        /// pointer size, so the struct fits the native call in both 32- and 64-bit processes; only
        /// wProcessorArchitecture is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// Only processor 0 is consulted; a missing key or value leaves ProcessorOrigin at its
        /// default.
        /// </summary>
        private const string REGKEY_CPUMODEL = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        private const string REGVAL_IDENTIFIERT = @"Identifier";

        /// <summary>
        /// Native wProcessorArchitecture values that the switch in GetCPUModel maps; any other
        /// value yields Unknown for both Architecture and Bitness.
        /// </summary>
        private const ushort PROCESSOR_ARCHITECTURE_X86 = 0;
        private const ushort PROCESSOR_ARCHITECTURE_ARM = 5;
        private const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
        private const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        private const ushort PROCESSOR_ARCHITECTURE_ARM64 = 12;

        public ProcessorArchitecture Architecture { get; private set; }
        public ProcessorBitness Bitness { get; private set; }
        public CpuVendor ProcessorOrigin { get; private set; }
        /// <summary>
        /// Pairs the registry-derived vendor with the architecture from GetNativeSystemInfo;
        /// Unknown in either property makes it false.
        /// </summary>
        public bool IsRunningEmulatedOnARM => ProcessorOrigin == CpuVendor.Arm && (Architecture == ProcessorArchitecture.X64 || Architecture == ProcessorArchitecture.X86);
        /// <summary>
        /// Detects the Processor Architecture, Bitness, and Processor Origin.
        /// </summary>
        /// <remarks>
        /// Processor Origin: Intel, AMD, or ARM?
        /// </remarks>
        public CpuModelReader()
        {
            // If GetProcessorOrigin throws, the catch also overwrites the architecture and bitness
            // that GetCPUModel already set.
            try
            {
                GetCPUModel();
                GetProcessorOrigin();
            }
            catch
            {
                Architecture = ProcessorArchitecture.Unknown;
                Bitness = ProcessorBitness.Unknown;
                ProcessorOrigin = CpuVendor.Unknown;
            }
        }
        
        private void GetProcessorOrigin()
        {
            // OpenSubKey returns null for an absent key, so the null-conditional chain yields null
            // and the vendor is left unchanged.
            var identifier = Registry.LocalMachine.OpenSubKey(REGKEY_CPUMODEL)?.GetValue(REGVAL_IDENTIFIERT);
            if (identifier != null)
            {
                var sIdentifier = identifier.ToString()?.ToLowerInvariant();
                // Checks run in the order arm, intel, amd on the lowercased text, so the first
                // substring found wins; an identifier containing both "arm" and "amd" is
                // classified Arm.
                if (sIdentifier?.Contains("arm") == true)
                {
                    ProcessorOrigin = CpuVendor.Arm;
                }
                else if (sIdentifier?.Contains("intel") == true)
                {
                    ProcessorOrigin = CpuVendor.Intel;
                }
                else if (sIdentifier?.Contains("amd") == true)
                {
                    ProcessorOrigin = CpuVendor.Amd;
                }
                else
                {
                    ProcessorOrigin = CpuVendor.Unknown;
                }
            }
        }

        private void GetCPUModel()
        {
            SYSTEM_INFO sysInfo = new SYSTEM_INFO();
            // Get native system information
            GetNativeSystemInfo(ref sysInfo);

            // ARM and ARM64 both map to Arm and differ only in Bitness, so callers tell them apart
            // through Bitness.
            switch (sysInfo.wProcessorArchitecture)
            {
                case PROCESSOR_ARCHITECTURE_AMD64: // AMD64 (x64)
                    Architecture = ProcessorArchitecture.X64;
                    Bitness = ProcessorBitness.Bit64;
                    break;
                case PROCESSOR_ARCHITECTURE_ARM: // ARM
                    Architecture = ProcessorArchitecture.Arm;
                    Bitness = ProcessorBitness.Bit32;
                    break;
                case PROCESSOR_ARCHITECTURE_ARM64: // ARM64
                    Architecture = ProcessorArchitecture.Arm;
                    Bitness = ProcessorBitness.Bit64;
                    break;
                case PROCESSOR_ARCHITECTURE_IA64: // Intel Itanium (IA64)
                    Architecture = ProcessorArchitecture.Itanium;
                    Bitness = ProcessorBitness.Bit64;
                    break;
                case PROCESSOR_ARCHITECTURE_X86: // x86 (32-bit)
                    Architecture = ProcessorArchitecture.X86;
                    Bitness = ProcessorBitness.Bit32;
                    break;
                default:
                    Architecture = ProcessorArchitecture.Unknown;
                    Bitness = ProcessorBitness.Unknown;
                    break;
            }
        }
    }
}
