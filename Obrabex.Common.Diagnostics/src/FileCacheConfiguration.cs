/*
 * Groups timing and size settings for the file cache as public fields with defaults, such as a
 * 72-hour MaxAge, 30- and 60-second cloud flush intervals, four parallel uploads and a
 * MaxDiskFileSize of 1000000.
 */
using System;
using static System.FormattableString;

namespace Obrabex.Common.Diagnostics
{
    public class FileCacheConfiguration
    {
        public String FilenameTemplate;
        public TimeSpan MaxAge = TimeSpan.FromHours(72);
        public TimeSpan FlushToCloudAfter = TimeSpan.FromSeconds(30);
        public TimeSpan FlushToCloudEvery = TimeSpan.FromSeconds(60);
        public TimeSpan ScanDirectoryPeriod = TimeSpan.FromSeconds(60);
        public TimeSpan ScanDirectoryDelay = TimeSpan.FromSeconds(20);
        public TimeSpan ShutdownDispose = TimeSpan.FromSeconds(10);
        public TimeSpan ShutdownFinalize = TimeSpan.FromSeconds(1);
        public TimeSpan DiskFlush = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Six retry delays, growing from one minute to four hours.
        /// </summary>
        public TimeSpan[] RetryPeriods = new[] { TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(60), TimeSpan.FromMinutes(240) };
        public Int32 ParallelUploads = 4;
        public Int32 MaxDiskFileSize = 1000000;
    }
}
