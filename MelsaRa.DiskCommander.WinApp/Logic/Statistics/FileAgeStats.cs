/*
 * Holds the size on disk and file count of one file-age bucket, plus a reference date.
 */
using System;

namespace MelsaRa.DiskCommander.WinApp.Logic.Statistics;

public class FileAgeStats
{
    public FileAgeBucket Bucket { get; set; }
    public long SizeOnDisk { get; set; }
    public long Count { get; set; }
    public DateTime ReferenceDate { get; set; }
}
