/*
 * Process-wide connection settings and session state: values filled by the configuration loader,
 * the shared HttpClient, and the bearer token with its issue time.
 */
using System;
using System.Net.Http;

namespace Resto.Front.Api.EvvaTor.Api
{
    internal  class APIGlobals
    {
        /// <summary>
        /// Starts null; SendCommand posts through it, so it must be assigned before the first
        /// command.
        /// </summary>
        internal static HttpClient httpClient = null;

        internal static string BearerToken { get; set; }

        internal static string APIUrl { get; set; }

        internal static string Ip { get; set; }

        internal static string PortNumber { get; set; }

        internal static string UserName { get; set; }

        internal static string Password { get; set; }

        internal static DateTime? TokenDate { get; set; }

        /// <summary>
        /// CheckToken adds this span's Minutes component (15) to TokenDate to decide when to renew.
        /// </summary>
        internal static readonly TimeSpan TokenTimeOut = new TimeSpan(0, 15, 0);
    }
}
