/*
 * One browser telemetry event: client and session ids plus optional details about the browser,
 * screen, device, locale and page. Apart from the two Guid ids every member is nullable, so a
 * client can send only what it can read, and a missing id arrives as Guid.Empty. PayloadJson holds
 * extra event data as raw JSON text.
 */
using System;

namespace WELSAVAN.Core.API.Models
{
    public class ClientTelemetryRequest
    {
        public Guid ClientId { get; set; }

        public Guid SessionId { get; set; }

        public string? EventType { get; set; }

        public string? UserAgent { get; set; }

        public string? BrowserName { get; set; }

        public string? BrowserVersion { get; set; }

        public int? BrowserMajorVersion { get; set; }

        public string? Platform { get; set; }

        public int? ScreenWidth { get; set; }

        public int? ScreenHeight { get; set; }

        public int? ViewportWidth { get; set; }

        public int? ViewportHeight { get; set; }

        /// <summary>
        /// decimal rather than int, because a pixel ratio such as 1.5 is fractional.
        /// </summary>
        public decimal? DevicePixelRatio { get; set; }

        public string? Orientation { get; set; }

        public string? Language { get; set; }

        public string? Languages { get; set; }

        public string? Timezone { get; set; }

        public int? HardwareConcurrency { get; set; }

        public decimal? DeviceMemory { get; set; }

        public int? MaxTouchPoints { get; set; }

        public string? Path { get; set; }

        public string? PreviousPath { get; set; }

        public string? Referrer { get; set; }

        public string? PageTitle { get; set; }

        public string? VisibilityState { get; set; }

        public string? PayloadJson { get; set; }
    }
}
