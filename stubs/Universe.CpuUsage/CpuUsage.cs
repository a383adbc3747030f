// Stand-in for the package Universe.CpuUsage, which NuGet does not serve here: the CPU time
// (user plus system) of the calling thread or of the whole process, read through getrusage on Linux.
using System;
using System.Runtime.InteropServices;

namespace Universe.CpuUsage
{
    public struct CpuUsage
    {
        private const int RusageSelf = 0;
        private const int RusageThread = 1;

        public long TotalMicroSeconds { get; private set; }

        public static CpuUsage? GetByThread() => Get(RusageThread);

        public static CpuUsage? GetByProcess() => Get(RusageSelf);

        private static CpuUsage? Get(int who)
        {
            // struct rusage on 64-bit Linux: ru_utime and ru_stime (timeval: seconds, microseconds), then 14 longs
            var usage = new long[18];
            try
            {
                if (getrusage(who, usage) != 0) return null;
            }
            catch (Exception)
            {
                return null;
            }
            return new CpuUsage { TotalMicroSeconds = (usage[0] + usage[2]) * 1000000 + usage[1] + usage[3] };
        }

        [DllImport("libc")]
        private static extern int getrusage(int who, [Out] long[] usage);
    }
}
