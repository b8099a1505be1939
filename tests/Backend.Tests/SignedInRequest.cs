/*
 * Turns a URL and "Name: value" header strings into HttpContext.Current, so that code reading the
 * request, its host or its headers can run outside a web server. The nested Worker answers the
 * host's questions from the URL and from a header dictionary. Disposing clears both the context
 * and Thread.CurrentPrincipal, so each instance belongs in a using block, and only one is current
 * at a time. Token runs the sign-in script and returns its output as a bearer token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Backend.Tests
{
    /// <summary>
    /// A request of the site made by hand: HttpContext.Current with the given URL and headers, for the code that reads them.
    /// </summary>
    public sealed class SignedInRequest : IDisposable
    {
        static SignedInRequest()
        {
            // The application's root as the host gives it (HttpRuntime, MapPath): the test's folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
        }

        public SignedInRequest(string url, params string[] headers)
            : this(TextWriter.Null, url, headers)
        {
        }

        /// <summary>The response body is written to output.</summary>
        public SignedInRequest(TextWriter output, string url, params string[] headers)
        {
            // Each header is split at its first ": " only, so "Authorization: Bearer a: b" gives
            // the key Authorization and the value "Bearer a: b". A string without ": " fails on
            // x[1], and a repeated name fails in ToDictionary.
            var worker = new Worker(new Uri(url), headers.Select(x => x.Split(new[] { ": " }, 2, StringSplitOptions.None)).ToDictionary(x => x[0], x => x[1]), output);
            HttpContext.Current = new HttpContext(worker) { Handler = new DefaultHttpHandler() };
        }

        /// <summary>
        /// A token of the sign-in stand-in: stubs/signin/signin.sh token ARGUMENTS.
        /// </summary>
        public static string Token(string arguments)
        {
            // The repository root lies two folders above the test binaries, and the script path is
            // relative to it.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."));
            var process = Process.Start(new ProcessStartInfo("bash", $"stubs/signin/signin.sh token {arguments}")
            {
                WorkingDirectory = root,
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // Standard output is read to its end before waiting for the process, so a full output
            // pipe cannot stall the script. Trim drops the trailing newline.
            var token = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return token;
        }

        public void Dispose()
        {
            // Nothing is restored: the next request or test starts with no context and no
            // principal.
            HttpContext.Current = null;
            Thread.CurrentPrincipal = null;
        }

        private class Worker : SimpleWorkerRequest
        {
            private readonly Uri _url;
            private readonly Dictionary<string, string> _headers;

            public Worker(Uri url, Dictionary<string, string> headers, TextWriter output)
                : base("/", AppDomain.CurrentDomain.BaseDirectory, url.AbsolutePath.TrimStart('/'), url.Query.TrimStart('?'), output)
            {
                _url = url;
                _headers = headers;
            }

            public override string GetServerName() => _url.Host;

            public override int GetLocalPort() => _url.Port;

            /// <summary>
            /// A virtual path such as "/Base/x" maps to "Base/x" under the application's physical
            /// path.
            /// </summary>
            public override string MapPath(string virtualPath) => Path.Combine(GetAppPathTranslated(), virtualPath.TrimStart('/'));

            public override string GetKnownRequestHeader(int index)
            {
                // The known index is turned into its standard name, such as Authorization or
                // Referer, and looked up with the dictionary's case-sensitive keys. A header that
                // is absent gives null.
                return _headers.TryGetValue(GetKnownRequestHeaderName(index), out var value) ? value : null;
            }

            public override string[][] GetUnknownRequestHeaders()
            {
                // Any header without a known index, such as MeldeviaSPToken, is reported here as a
                // name and value pair.
                return _headers.Where(x => GetKnownRequestHeaderIndex(x.Key) < 0).Select(x => new[] { x.Key, x.Value }).ToArray();
            }
        }
    }
}
