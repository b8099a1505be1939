/*
 * Returns a user's profile picture bytes for an account name and a site URL. The name is turned
 * into a membership claim. A cached delegate then either returns the embedded group image, or runs
 * an app-only people search, reads the first hit's PictureURL and downloads that file through
 * GetImage. Two lazily loaded embedded PNGs are shared by all instances, one as the group image
 * and one as the fallback.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using Briretro.BLL.Managers;
using Briretro.BLL.Attributes;
using Briretro.BLL.Factories;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using System.Net.Http.Headers;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/365/profileimage")]
    public class ProfileImageController : ApiController
    {
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly ICacheManager _cacheManager;
        private readonly ILogger _logger;

        public ProfileImageController(
            ISharepointContextFactory sharepointContextFactory,
            ICacheManager cacheManager,
            ILogger logger)
        {
            this._sharepointContextFactory = sharepointContextFactory;
            this._cacheManager = cacheManager;
            this._logger = logger;
        }

        /// <summary>
        /// Read from an embedded resource on first use and then reused. It is served when the
        /// search finds no rows, when PictureURL is empty, or when any exception is caught.
        /// </summary>
        static Lazy<byte[]> defaultImg = new Lazy<byte[]>(() =>
        {
            using (var m = new MemoryStream())
            using (var s = typeof(ProfileImageController).Assembly.GetManifestResourceStream("Briretro.BLL.Resources.ProfilePictureMissing.png"))
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        });

        /// <summary>
        /// Loaded the same way, and returned only for the literal account name "group".
        /// </summary>
        static Lazy<byte[]> groupImg = new Lazy<byte[]>(() =>
        {
            using (var m = new MemoryStream())
            using (var s = typeof(ProfileImageController).Assembly.GetManifestResourceStream("Briretro.BLL.Resources.Group.png"))
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        });

        /// <summary>
        /// The object the cached delegate returns; only Content is read back to build the response.
        /// </summary>
        [Serializable]
        public class ImageObject
        {
            public byte[] Content { get; set; }
        }

        [HttpGet]
        [DisableValidateTokenCheck]
        [Route]
        public HttpResponseMessage Get([FromUri]string accountName, [FromUri]string spHostUrl)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            try
            {
                // "group" is a sentinel that skips the search. Any other name lacking the claim
                // prefix gets it, e.g. "abc" becomes "i:0#.f|membership|abc". A null name throws
                // here and lands in the catch block.
                if (accountName != "group" && !accountName.Contains("i:0#.f|membership|"))
                {
                    accountName = $"i:0#.f|membership|{accountName}";
                }

                // The key uses the lowercased, already prefixed name, so "abc" and its full claim
                // form map to the same key. The fallback image is returned from the delegate like
                // any found picture.
                var imageObject = _cacheManager.ExecuteCached(() =>
                {
                    if (accountName == "group")
                    {
                        return new ImageObject { Content = groupImg.Value };
                    }

                    var img = defaultImg.Value;
                    using (var context = _sharepointContextFactory.GetAppOnlyClientContext(spHostUrl))
                    {
                        var keywordQuery = new KeywordQuery(context)
                        {
                            QueryText = $"AccountName: \"{accountName}\"",
                            TrimDuplicates = true,
                            EnableQueryRules = true
                        };
                        // Only PictureURL is requested, which is the column read from the first
                        // row below.
                        keywordQuery.SelectProperties.Add("PictureURL");
                        keywordQuery.SourceId = new Guid("b09a7990-05ea-4af9-81ef-edfab16c4e31"); // People result source
                        var searchExecutor = new SearchExecutor(context);
                        // ExecuteQuery only queues the search; results.Value is filled once
                        // ExecuteQueryRetry on the next line sends the batch.
                        var results = searchExecutor.ExecuteQuery(keywordQuery);
                        context.ExecuteQueryRetry();
                        var table = results.Value.FirstOrDefault(x => x.TableType == KnownTableTypes.RelevantResults);

                        // With no rows, or an empty or non-string PictureURL, img keeps the
                        // default image.
                        if (table.ResultRows.Any())
                        {
                            var imgUrl = table.ResultRows.First()["PictureURL"] as string;
                            if (!string.IsNullOrEmpty(imgUrl))
                            {
                                img = GetImage(imgUrl, false);
                            }
                        }
                    }

                    return new ImageObject { Content = img };

                }, CacheDuration.Long, cacheMapFormat: new[] { "ProfilePicture", accountName.ToLower() });

                result.Content = new ByteArrayContent(imageObject.Content);
            }
            catch (Exception ex)
            {
                // Any failure, including a null accountName or a URL rejected by GetImage, is
                // logged and answered with the default image rather than an error status.
                _logger.Error($"ProfilePicture not found for: {(accountName != null ? accountName.ToLower() : "accountName null")}", ex, null, null);
                result.Content = new ByteArrayContent(defaultImg.Value);
            }

            //Save on browser, don't deliver maybe changed photo
            result.Headers.CacheControl = new CacheControlHeaderValue { Public = true, MaxAge = TimeSpan.FromDays(1) };
            // Set after either branch, so fallback images get the same content type and one-day
            // caching.
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpg");

            return result;
        }

        /// <summary>
        /// Opens the context on the URL's scheme, host and port only, as GetLeftPart(Authority)
        /// returns them, and downloads the file at its path.
        /// </summary>
        private byte[] GetImage(string url, bool attemptToUseWebClient = false)
        {
            var uri = new Uri(url);
            using (Microsoft.SharePoint.Client.ClientContext context = _sharepointContextFactory.GetAppOnlyClientContext(uri.GetLeftPart(UriPartial.Authority)))
            {
                // The check runs on the unescaped path, so percent-encoded ".." segments are
                // caught. The path must start with /User Photos/ (any case), contain no "..", and
                // contain "thumb"; otherwise the exception goes back to Get's catch.
                var path = Uri.UnescapeDataString(uri.PathAndQuery);
                if (!path.StartsWith("/User Photos/", StringComparison.CurrentCultureIgnoreCase) || path.Contains("..") ||
                        path.IndexOf("thumb", StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    throw new Exception($"Invalid url specified '{url}'");
                }

                // OpenBinaryStream is only queued, and fileInfo.Value holds the stream only after
                // ExecuteQueryRetry runs. The still-escaped PathAndQuery is what gets requested.
                var fileInfo = context.Web.GetFileByServerRelativeUrl(uri.PathAndQuery).OpenBinaryStream();
                context.ExecuteQueryRetry();
                using (MemoryStream streamResult = new MemoryStream())
                {
                    fileInfo.Value.CopyTo(streamResult);
                    context.Dispose();
                    fileInfo.Value.Close();
                    return streamResult.ToArray();
                }
            }
        }
    }
}
