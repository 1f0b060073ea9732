/*
 * Sends data to a ClamAV daemon through an nClam ClamClient and reports whether it was flagged.
 * The constructor checks the host and port strings once and builds one client, which every scan
 * reuses. Raw bytes go straight to ScanAsync. Base64 text, including a data: URL, is decoded first
 * and then sent the same way. Both methods return a tuple of a flag (true means not clean) and the
 * same bytes that were scanned.
 */
using System;
using System.Threading.Tasks;

using Synemex.Tenant.Data.Interfaces;

using nClam;

namespace Synemex.Tenant.Data.Services
{
    public class VirusScanService : IVirusScanService
    {
        private readonly ClamClient _client;

        public VirusScanService(string host, string port)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentNullException(nameof(host));
            }

            if (string.IsNullOrWhiteSpace(port))
            {
                throw new ArgumentNullException(nameof(port));
            }

            // The port must parse as an int. Its range is not checked here.
            if (!int.TryParse(port, out var portInt))
            {
                throw new ArgumentOutOfRangeException(nameof(port), "Argument 'port' must be an integer.");
            }

            _client = new ClamClient(host, portInt);
        }

        public string VIRUS_SCAN_ERROR_STRING => "Virus scan positive.";

        public async Task<(bool, byte[])> ScanAsync(byte[] streamToScan)
        {
            if (streamToScan == null)
            {
                throw new ArgumentNullException(nameof(streamToScan));
            }

            var result = await _client.SendAndScanFileAsync(streamToScan);

            // Only the exact raw reply "stream: OK" counts as clean. Any other reply, including a
            // daemon error message, returns true.
            return result.RawResult == "stream: OK" ? (false, streamToScan) : (true, streamToScan);
        }

        public async Task<(bool, byte[])> ScanBase64Async(string streamToScan)
        {
            if (string.IsNullOrWhiteSpace(streamToScan))
            {
                throw new ArgumentNullException(nameof(streamToScan));
            }

            string base64Data = streamToScan;
            // For a data: URL, everything up to the first comma is dropped, so
            // "data:image/png;base64,<payload>" becomes "<payload>".
            if (streamToScan.StartsWith("data:"))
            {
                var dataIndex = base64Data.IndexOf(",");
                // If there is no comma, IndexOf gives -1 and the whole string is kept.
                base64Data = base64Data.Substring(dataIndex + 1, base64Data.Length - (dataIndex + 1));
            }

            byte[] data;
            try
            {
                data = Convert.FromBase64String(base64Data);
            }
            catch (Exception ex)
            {
                // A FormatException from bad Base64 is wrapped here, and the original is kept as
                // the inner exception.
                throw new ArgumentOutOfRangeException("Argument 'streamToScan' must contain a Base64 encoded byte array.", ex);
            }

            return await ScanAsync(data);
        }
    }
}
