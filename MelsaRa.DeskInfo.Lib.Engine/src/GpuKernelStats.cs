/*
 * Measures GPU busy percentage from the WDDM kernel's per-node running-time counters. Init takes
 * the adapters from DxgiGpuInfo and asks the kernel for each one's node count. It then uses the
 * first adapter to calibrate where the node id belongs in the raw query buffer, records a baseline
 * running time for every node and marks the class available. Each Sample converts the Stopwatch
 * interval since the previous call into 100 ns units and computes every node's counter increase
 * over it. It reports the highest percentage, capped at 100. All state is static, Sample works
 * only after a successful Init, and every query goes through a freshly zeroed 1024-byte unmanaged
 * buffer laid out byte by byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MelsaRa.DeskInfo.Lib.Engine
{
    /// <summary>
    /// GPU utilization straight from the WDDM kernel: walks every adapter node and
    /// reads the monotonic per-node RunningTime counter via D3DKMTQueryStatistics(QUERYSTATISTICS_NODE).
    /// The busiest node of all adapters determines the reported utilization.
    /// No performance counters, no per-engine instance name parsing.
    /// </summary>
    internal static class GpuKernelStats
    {
        /// <summary>
        /// Query diagnostics.
        /// </summary>
        internal static IEngineLogger Log { get; set; } = NullEngineLogger.Instance;

        /// <summary>
        /// Size of every query buffer; ZeroBuffer clears it in 8-byte steps, so it must stay a
        /// multiple of 8 and cover the largest offset written, up to the 816 calibration candidate
        /// plus 4 bytes.
        /// </summary>
        private const int STRUCT_SIZE = 1024;
        private const int OFFSET_TYPE = 0;
        private const int OFFSET_LUID = 4;
        /// <summary>
        /// The result area starts after the type and LUID header; both result offsets below are
        /// relative to it.
        /// </summary>
        private const int OFFSET_RESULT = 24;

        private const uint QUERYSTATISTICS_ADAPTER = 0;
        private const uint QUERYSTATISTICS_NODE = 5;

        // Result area offsets
        private const int RESULT_OFFSET_NODECOUNT = 4;   // ULONG NodeCount
        /// <summary>
        /// The node count lies 4 bytes into the result area and the node running time at its start;
        /// the readers add 24 to these.
        /// </summary>
        private const int RESULT_OFFSET_RUNNINGTIME = 0; // ULONGLONG RunningTime

        /// <summary>
        /// Managed mirror of one adapter's identity and per-node counter history.
        /// </summary>
        private sealed class AdapterState
        {
            /// <summary>
            /// Packed DXGI LUID, written as one 64-bit value at OFFSET_LUID in every query.
            /// </summary>
            public long Luid;
            public int NodeCount;
            public string Name = string.Empty;
            /// <summary>
            /// Last running-time reading per node, indexed by node id; Sample replaces each entry
            /// after taking its delta.
            /// </summary>
            public long[] LastRunningTime = Array.Empty<long>();
        }

        /// <summary>
        /// P/Invoke surface for the WDDM kernel thunks exported by gdi32.
        /// </summary>
        private static class Native
        {
            internal struct OPENADAPTERFROMLUID
            {
                public long   AdapterLuid;
                public uint   hAdapter;
            }

            internal struct CLOSEADAPTER
            {
                public uint hAdapter;
            }

            [DllImport("gdi32.dll", ExactSpelling = true)]
            internal static extern int D3DKMTOpenAdapterFromLuid(ref OPENADAPTERFROMLUID adapter);

            [DllImport("gdi32.dll", ExactSpelling = true)]
            internal static extern int D3DKMTCloseAdapter(ref CLOSEADAPTER adapter);

            /// <summary>
            /// Takes a raw pointer rather than a struct, so the offset constants define the request
            /// layout; the code treats a zero return as success and anything else as failure.
            /// </summary>
            [DllImport("gdi32.dll", ExactSpelling = true)]
            internal static extern int D3DKMTQueryStatistics(IntPtr pData);
        }

        private static readonly List<AdapterState> _adapters = new List<AdapterState>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Stopwatch tick of the previous Init baseline or Sample; each Sample measures its
        /// interval from here.
        /// </summary>
        private static long _lastSampleTicks;
        private static bool _available;
        /// <summary>
        /// -1 until calibration succeeds; QueryNodeRunningTime writes the node id here and is
        /// reached only after calibration, because Init queries running times after the check and
        /// Sample requires _available.
        /// </summary>
        private static int _nodeIdOffset = -1;

        internal static bool IsAvailable
        {
            get { return _available; }
        }

        internal static void Init()
        {
            try
            {
                foreach (DxgiGpuInfo.Adapter adapter in DxgiGpuInfo.GetAdapters())
                {
                    // The LUID is the only key later queries use, so adapters without one are
                    // skipped.
                    if (adapter.AdapterLuid == 0)
                        continue;
                    int nodeCount = QueryNodeCount(adapter.AdapterLuid);
                    // Node counts outside 1 to 64 are rejected, which also drops the -1 from a
                    // failed query and bounds the LastRunningTime array.
                    if (nodeCount > 0 && nodeCount <= 64)
                    {
                        _adapters.Add(new AdapterState()
                        {
                            Luid = adapter.AdapterLuid,
                            Name = adapter.Description,
                            NodeCount = nodeCount,
                            LastRunningTime = new long[nodeCount]
                        });
                    }
                }
                if (_adapters.Count == 0)
                    return;

                // Calibrated on the first accepted adapter only; the offset found is then used for
                // every adapter.
                _nodeIdOffset = CalibrateNodeIdOffset(_adapters[0]);
                if (_nodeIdOffset < 0)
                {
                    Log.Warn("GpuKernelStats: node query layout calibration failed - GPU utilization unavailable");
                    return;
                }

                // The baseline is taken after calibration, so the first Sample measures from this
                // point; a node whose query fails here starts from 0.
                _lastSampleTicks = _clock.ElapsedTicks;
                foreach (AdapterState adapter in _adapters)
                {
                    for (int node = 0; node < adapter.NodeCount; node++)
                    {
                        adapter.LastRunningTime[node] = QueryNodeRunningTime(adapter.Luid, node) ?? 0;
                    }
                }
                // Set only after every baseline is written, so Sample never takes a delta against
                // unfilled history.
                _available = true;
                Log.Info(string.Format("GpuKernelStats: initialized ({0} adapter(s), nodeId offset 0x{1:X})", _adapters.Count, _nodeIdOffset));
            }
            catch (Exception e)
            {
                // Any exception leaves _available false, so Sample keeps returning null.
                Log.Warn("GpuKernelStats: initialization failed", e);
            }
        }

        internal static float? Sample()
        {
            if (!_available)
                return null;
            try
            {
                long now = _clock.ElapsedTicks;
                // RunningTime is in 100 ns units
                double elapsed100ns = (now - _lastSampleTicks) * (10000000.0 / Stopwatch.Frequency);
                // Stored before the zero check, so even an empty interval becomes the new starting
                // point.
                _lastSampleTicks = now;
                if (elapsed100ns <= 0)
                    return null;

                double maxNodeUtilization = 0;
                foreach (AdapterState adapter in _adapters)
                {
                    for (int node = 0; node < adapter.NodeCount; node++)
                    {
                        long? runningTime = QueryNodeRunningTime(adapter.Luid, node);
                        // A failed query skips the node and keeps its old baseline, so its next
                        // delta spans both intervals.
                        if (runningTime == null)
                            continue;
                        long delta = runningTime.Value - adapter.LastRunningTime[node];
                        adapter.LastRunningTime[node] = runningTime.Value;
                        // The baseline is already updated, so a counter that stood still or went
                        // backwards is ignored this time and measured from its new value next
                        // time.
                        if (delta <= 0)
                            continue;
                        double utilization = (delta * 100.0) / elapsed100ns;
                        if (utilization > maxNodeUtilization)
                            maxNodeUtilization = utilization;
                    }
                }
                // The busiest node of any adapter, not an average; it is 0 when no node advanced,
                // and the cap absorbs deltas larger than the interval.
                return (float)Math.Min(100.0, maxNodeUtilization);
            }
            catch
            {
                return null;
            }
        }

        private static int QueryNodeCount(long luid)
        {
            // Sends an adapter-type query with the LUID. The node count is read 28 bytes into the
            // buffer, and -1 is returned on failure, which Init rejects.
            IntPtr buffer = Marshal.AllocHGlobal(STRUCT_SIZE);
            try
            {
                ZeroBuffer(buffer);
                Marshal.WriteInt32(buffer, OFFSET_TYPE, (int)QUERYSTATISTICS_ADAPTER);
                Marshal.WriteInt64(buffer, OFFSET_LUID, luid);
                if (Native.D3DKMTQueryStatistics(buffer) != 0)
                    return -1;
                // QUERYSTATISTICS_ADAPTER_INFORMATION.NodeCount
                return Marshal.ReadInt32(buffer, RESULT_OFFSET_NODECOUNT + 24);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Finds the input NodeId offset: an out-of-range node id written at the candidate
        /// offset must make the query fail, and node 0 at the same offset must succeed.
        /// The first candidate offset that passes both checks is used.
        /// </summary>
        private static int CalibrateNodeIdOffset(AdapterState adapter)
        {
            // Candidate NodeId offsets, tried in this order; they probe 8-byte positions around
            // 800.
            int[] offsets = { 800, 808, 792, 784, 776, 816 };
            foreach (int offset in offsets)
            {
                IntPtr buffer = Marshal.AllocHGlobal(STRUCT_SIZE);
                try
                {
                    ZeroBuffer(buffer);
                    Marshal.WriteInt32(buffer, OFFSET_TYPE, (int)QUERYSTATISTICS_NODE);
                    Marshal.WriteInt64(buffer, OFFSET_LUID, adapter.Luid);
                    // Example: with 8 nodes the id written is 1008; if the kernel reads the id at
                    // this offset the query must fail, while a success means the value there was
                    // ignored and the next candidate is tried.
                    Marshal.WriteInt32(buffer, offset, adapter.NodeCount + 1000);
                    if (Native.D3DKMTQueryStatistics(buffer) != 0)
                    {
                        // Sanity passed: the out-of-range node id failed, now node 0 must succeed
                        ZeroBuffer(buffer);
                        Marshal.WriteInt32(buffer, OFFSET_TYPE, (int)QUERYSTATISTICS_NODE);
                        Marshal.WriteInt64(buffer, OFFSET_LUID, adapter.Luid);
                        Marshal.WriteInt32(buffer, offset, 0);
                        // Node 0 exists whenever NodeCount is at least 1, so success confirms the
                        // offset; the finally frees the buffer even on this return.
                        if (Native.D3DKMTQueryStatistics(buffer) == 0)
                            return offset;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            // No candidate passed both checks; Init then logs a warning and leaves utilization
            // unavailable.
            return -1;
        }

        private static long? QueryNodeRunningTime(long luid, int nodeId)
        {
            IntPtr buffer = Marshal.AllocHGlobal(STRUCT_SIZE);
            try
            {
                ZeroBuffer(buffer);
                Marshal.WriteInt32(buffer, OFFSET_TYPE, (int)QUERYSTATISTICS_NODE);
                Marshal.WriteInt64(buffer, OFFSET_LUID, luid);
                Marshal.WriteInt32(buffer, _nodeIdOffset, nodeId);
                if (Native.D3DKMTQueryStatistics(buffer) != 0)
                    return null;
                // Null marks a failed query so callers can tell it apart from a real reading of 0.
                return Marshal.ReadInt64(buffer, OFFSET_RESULT + RESULT_OFFSET_RUNNINGTIME);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static void ZeroBuffer(IntPtr buffer)
        {
            // 128 writes of 8 bytes clear all 1024 bytes, since AllocHGlobal memory is not
            // initialized and fields the request leaves unset must read as zero.
            for (int i = 0; i < STRUCT_SIZE; i += 8)
            {
                Marshal.WriteInt64(buffer, i, 0);
            }
        }
    }
}
