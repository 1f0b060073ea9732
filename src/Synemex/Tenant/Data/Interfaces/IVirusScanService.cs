/*
 * Contract for a virus scan of bytes or a Base64 string; each scan returns a detection flag and a
 * byte array.
 */
namespace Synemex.Tenant.Data.Interfaces;

public interface IVirusScanService
{
    string VIRUS_SCAN_ERROR_STRING { get; }
    Task<(bool scanDetectedVirus, byte[] returnStreamData)> ScanAsync(byte[] streamToScan);
    Task<(bool scanDetectedVirus, byte[] returnStreamData)> ScanBase64Async(string streamToScan);
}
