/*
 * Reports free space on the drive that holds a configured path, or Fail when no drive root can be
 * derived from it.
 */
using System;
using System.IO;

namespace AppProfileSafe.Core.Health.Checks;

public class DiskSpaceHealthCheck : IHealthCheck
{
    private readonly string _path;

    public string Name => "DiskSpace";

    public DiskSpaceHealthCheck(string path)
    {
        _path = path;
    }

    public HealthCheckResult Execute()
    {
        string root = Path.GetPathRoot(_path);
        if (string.IsNullOrEmpty(root))
        {
            return new HealthCheckResult { Name = Name, Status = "Fail", Detail = $"Cannot determine drive root for path '{_path}'" };
        }

        var driveInfo = new DriveInfo(root);
        // Bytes are converted to GiB; 5,368,709,120 bytes gives 5.0, which is Ok. Below 1.0 is
        // Fail, 1.0 up to just under 5.0 (for example 4.99) is Warn.
        double freeGb = driveInfo.AvailableFreeSpace / 1024.0 / 1024 / 1024;

        return new HealthCheckResult
        {
            Name = Name,
            Status = freeGb < 1.0 ? "Fail" : freeGb < 5.0 ? "Warn" : "Ok",
            Detail = FormattableString.Invariant($"{freeGb:F1} GB free")
        };
    }
}
