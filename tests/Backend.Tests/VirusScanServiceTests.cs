/*
 * Exercises VirusScanService against a live clamd, covering raw byte scans, base64 and data-URL
 * scans, and argument checks. Each test builds a fresh service from the environment, so tests
 * share no state.
 */
using System.Text;

using Synemex.Tenant.Data.Services;

namespace Backend.Tests;

// Runs against the clamd that scripts/clamd.sh starts (CLAMD_HOST/CLAMD_PORT, default 127.0.0.1:3310),
// whose only signature matches Marker anywhere in the scanned bytes.
public class VirusScanServiceTests
{
    private const string Marker = "BACKEND-VIRUS-SCAN-TEST-SIGNATURE";

    /// <summary>
    /// Marker sits between other lines, so an infected result shows the signature is found
    /// mid-buffer and not only at the start.
    /// </summary>
    private static readonly byte[] Signed = Encoding.ASCII.GetBytes("report header\n" + Marker + "\nreport trailer");

    private static VirusScanService NewService() => new(
        Environment.GetEnvironmentVariable("CLAMD_HOST") ?? "127.0.0.1",
        Environment.GetEnvironmentVariable("CLAMD_PORT") ?? "3310");

    [Fact]
    public async Task ScanAsync_CleanBytes_ReportsClean()
    {
        var clean = Encoding.ASCII.GetBytes("name,email\nAda,ada@example.org\n");

        var (infected, bytes) = await NewService().ScanAsync(clean);

        Assert.False(infected);
        // Same, not Equal: the raw-byte overload hands back the caller's own array rather than a
        // copy.
        Assert.Same(clean, bytes);
    }

    [Fact]
    public async Task ScanAsync_BytesHoldingSignedContent_ReportsInfected()
    {
        var (infected, bytes) = await NewService().ScanAsync(Signed);

        Assert.True(infected);
        Assert.Same(Signed, bytes);
    }

    [Theory]
    [InlineData("")]
    [InlineData("data:text/plain;base64,")]
    public async Task ScanBase64Async_PlainBase64OrDataUrl_ScansDecodedBytes(string prefix)
    {
        var (infected, bytes) = await NewService().ScanBase64Async(prefix + Convert.ToBase64String(Signed));

        Assert.True(infected);
        // Equal rather than Same, since the bytes are newly decoded from the string.
        Assert.Equal(Signed, bytes);
    }

    [Fact]
    public async Task ScanBase64Async_TextNotBase64_Throws()
    {
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => NewService().ScanBase64Async("not base64 text!"));
    }

    [Fact]
    public void Constructor_PortNotANumber_Throws()
    {
        var exception = Assert.Throws<ArgumentOutOfRangeException>(() => new VirusScanService("127.0.0.1", "clamd"));

        // ParamName pins which argument was rejected: the port text, not the host.
        Assert.Equal("port", exception.ParamName);
    }
}
