/*
 * Fetches a Steam Workshop item page over HTTP and scrapes its title and required items into a
 * WorkshopModInfo. The sync and async entry points follow the same path: they validate the id,
 * read a per-instance cache with a sixty-minute lifetime unless a refresh is forced, download the
 * English page through one shared HttpClient with up to three attempts, parse it with
 * HtmlAgilityPack and cache the result. The Try variants turn an exception into a false result
 * plus the error. The dependency-id helpers flatten Required into a string array. Download
 * failures surface as SteamWorkshopException, while a malformed id raises ArgumentException before
 * any request is made.
 */
namespace SamModOrganizer
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using HtmlAgilityPack;

    /// <summary>
    /// Raised by the page download in three cases: retries are used up, cancellation arrives during
    /// the backoff wait, or any other error comes from the request, which it wraps. The protected
    /// constructor supports serializing the exception.
    /// </summary>
    [Serializable]
    public class SteamWorkshopException : Exception
    {
        public SteamWorkshopException() { }
        public SteamWorkshopException(string message) : base(message) { }
        public SteamWorkshopException(string message, Exception inner) : base(message, inner) { }
        protected SteamWorkshopException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Pairs a parsed result with the UTC time it was stored, which TryGetFromCache compares
    /// against CacheTtl.
    /// </summary>
    internal class CachedWorkshopInfo
    {
        public WorkshopModInfo Info { get; set; }

        public DateTime CachedAtUtc { get; set; }
    }

    public class SteamWorkshopParser
    {
        // SMO_WORKSHOP_URL points the parser at another server (a local stand-in where Steam cannot be reached).
        private static string WorkshopBaseUrl => Environment.GetEnvironmentVariable("SMO_WORKSHOP_URL") ?? "https://steamcommunity.com/sharedfiles/filedetails/?id=";
        /// <summary>
        /// Shared by all parser instances and set up once in the static constructor, so every
        /// request carries the same timeout and headers.
        /// </summary>
        private static readonly HttpClient _http;
        /// <summary>
        /// Pulls the numeric id out of a link, for example
        /// '...filedetails/?id=123456&amp;searchtext=' gives 123456. It is used only when a
        /// dependency link has no data-publishedfileid attribute.
        /// </summary>
        private static readonly Regex IdRegex = new Regex(@"id=(\d+)", RegexOptions.Compiled);
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(60);
        /// <summary>
        /// Keyed by workshop id and held per instance, so two parser objects do not share results.
        /// Expired entries are dropped only when a lookup finds them, never by a timer.
        /// </summary>
        private readonly Dictionary<string, CachedWorkshopInfo> _cache =
            new Dictionary<string, CachedWorkshopInfo>(StringComparer.OrdinalIgnoreCase);

        static SteamWorkshopParser()
        {
            _http = new HttpClient();
            // A timeout surfaces inside GetAsync as a cancellation exception, which
            // GetPageHtmlAsync retries as long as the caller's token has not been cancelled.
            _http.Timeout = TimeSpan.FromSeconds(15);
            // Header parsing failures are swallowed because an exception escaping a static
            // constructor would make the whole type unusable for the rest of the process.
            try
            {
                // Некоторые сайты дают 404 на запросы без User-Agent
                _http.DefaultRequestHeaders.UserAgent.ParseAdd("SamModOrganizer/1.0 (+https://sammodorganizer.local)");
            }
            catch { }
            try
            {
                _http.DefaultRequestHeaders.Accept.ParseAdd("text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");
            }
            catch { }
        }

        // Внутренняя синхронная попытка взять результат из кэша; возвращает true+info если найдено и свежо.
        private bool TryGetFromCache(string workshopId, out WorkshopModInfo info)
        {
            info = null;
            if (string.IsNullOrEmpty(workshopId)) return false;
            if (_cache.TryGetValue(workshopId, out var cached))
            {
                var now = DateTime.UtcNow;
                // Example: an entry stored at 10:00 UTC is served until just before 11:00, then
                // removed on the first lookup at or after 11:00, and the caller downloads the page
                // again.
                if (now - cached.CachedAtUtc < CacheTtl)
                {
                    info = cached.Info;
                    return true;
                }
                // expired
                _cache.Remove(workshopId);
            }
            return false; }

        // Кладёт объект info в кэш при отсутствии ошибок
        private void PutToCache(string workshopId, WorkshopModInfo info)
        {
            // Null results and empty ids are ignored. An existing entry for the id is overwritten
            // and its timestamp reset, which is how a forced refresh replaces older data.
            if (string.IsNullOrEmpty(workshopId) || info == null) return;
            _cache[workshopId] = new CachedWorkshopInfo { Info = info, CachedAtUtc = DateTime.UtcNow };
        }

        public WorkshopModInfo LoadMod(string workshopId) => LoadMod(workshopId, false);

        /// <summary>
        /// The order of steps matters. The id is checked first, so a bad id throws
        /// ArgumentException without touching the cache or the network. The cache is read next
        /// unless forceRefresh is set, and only then is the page fetched.
        /// </summary>
        public WorkshopModInfo LoadMod(string workshopId, bool forceRefresh)
        {
            if (!IsValidWorkshopId(workshopId))
                throw new ArgumentException($"workshopId '{workshopId}' is not a valid numeric Steam Workshop id.", nameof(workshopId));

            // Если не принудительное обновление и есть в кэше — вернуть
            if (!forceRefresh && TryGetFromCache(workshopId, out var cachedInfo))
                return cachedInfo;

            // Requests the English page, which matches the English 'Required items' heading text
            // that ExtractDependencies searches for.
            string url = WorkshopBaseUrl + workshopId + "&l=english";
            // Blocks the calling thread for up to three attempts, with 2s and 4s waits between
            // them; every failure arrives as SteamWorkshopException.
            string html = GetPageHtml(url);

            var doc = new HtmlDocument();
            // A null body is parsed as an empty document, which gives an empty title and no
            // dependencies rather than an error.
            doc.LoadHtml(html ?? string.Empty);

            var result = new WorkshopModInfo
            {
                Id = workshopId,
                Title = ExtractTitle(doc)
            };

            var deps = ExtractDependencies(doc);
            if (deps != null && deps.Count > 0)
                result.Required.AddRange(deps);

            // Положим результат в кэш (всегда, даже если нет названия)
            PutToCache(workshopId, result);

            return result;
        }

        public bool TryLoadMod(string workshopId, out WorkshopModInfo info, out Exception error)
            => TryLoadMod(workshopId, false, out info, out error);

        /// <summary>
        /// Catches everything LoadMod can throw, including the ArgumentException for a bad id, so
        /// the caller gets false, the exception in error and info left null.
        /// </summary>
        public bool TryLoadMod(string workshopId, bool forceRefresh, out WorkshopModInfo info, out Exception error)
        {
            info = null;
            error = null;
            try
            {
                info = LoadMod(workshopId, forceRefresh);
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        public string[] GetDependenciesIds(string workshopId) => GetDependenciesIds(workshopId, false);

        /// <summary>
        /// Returns ids in page order, with duplicates already removed by ExtractDependencies. An
        /// item with no required items gives an empty array, while a bad id or a network failure
        /// still throws.
        /// </summary>
        public string[] GetDependenciesIds(string workshopId, bool forceRefresh)
        {
            var info = LoadMod(workshopId, forceRefresh);
            if (info?.Required == null || info.Required.Count == 0)
                return Array.Empty<string>();

            var ids = new string[info.Required.Count];
            for (int i = 0; i < info.Required.Count; i++)
                ids[i] = info.Required[i].Id ?? string.Empty;
            return ids;
        }

        /// <summary>
        /// Wraps any exception that is not a SteamWorkshopException, so sync callers see only that
        /// type from the fetch. An existing SteamWorkshopException is rethrown unchanged so it is
        /// not wrapped twice.
        /// </summary>
        private static string GetPageHtml(string url)
        {
            try
            {
                // делегируем в асинхронную версию и блокируемся (чтобы сохранить прежнее синхронное поведение)
                return GetPageHtmlAsync(url, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (SteamWorkshopException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SteamWorkshopException($"Неизвестная ошибка при получении страницы Steam Workshop '{url}': {ex.Message}", ex);
            }
        }

        // Асинхронные варианты
        public Task<WorkshopModInfo> LoadModAsync(string workshopId, CancellationToken cancellationToken = default)
            => LoadModAsync(workshopId, false, cancellationToken);

        /// <summary>
        /// Mirrors LoadMod step for step. The cache check stays synchronous, and
        /// ConfigureAwait(false) lets parsing continue on a pool thread instead of the caller's
        /// context.
        /// </summary>
        public async Task<WorkshopModInfo> LoadModAsync(string workshopId, bool forceRefresh, CancellationToken cancellationToken = default)
        {
            if (!IsValidWorkshopId(workshopId))
                throw new ArgumentException($"workshopId '{workshopId}' is not a valid numeric Steam Workshop id.", nameof(workshopId));

            // Сначала попробуем кэш
            if (!forceRefresh && TryGetFromCache(workshopId, out var cachedInfo))
                return cachedInfo;

            string url = WorkshopBaseUrl + workshopId + "&l=english";
            string html = await GetPageHtmlAsync(url, cancellationToken).ConfigureAwait(false);

            var doc = new HtmlDocument();
            doc.LoadHtml(html ?? string.Empty);

            var result = new WorkshopModInfo
            {
                Id = workshopId,
                Title = ExtractTitle(doc)
            };

            var deps = ExtractDependencies(doc);
            if (deps != null && deps.Count > 0)
                result.Required.AddRange(deps);

            PutToCache(workshopId, result);

            return result;
        }

        public async Task<(bool Success, WorkshopModInfo Info, Exception Error)> TryLoadModAsync(string workshopId, CancellationToken cancellationToken = default)
        {
            return await TryLoadModAsync(workshopId, false, cancellationToken);
        }

        /// <summary>
        /// Also captures the plain OperationCanceledException raised when the token is already
        /// cancelled before a request starts, returning it as Error instead of throwing.
        /// </summary>
        public async Task<(bool Success, WorkshopModInfo Info, Exception Error)> TryLoadModAsync(string workshopId, bool forceRefresh, CancellationToken cancellationToken = default)
        {
            try
            {
                var info = await LoadModAsync(workshopId, forceRefresh, cancellationToken).ConfigureAwait(false);
                return (true, info, null);
            }
            catch (Exception ex)
            {
                return (false, null, ex);
            }
        }

        public Task<string[]> GetDependenciesIdsAsync(string workshopId, CancellationToken cancellationToken = default)
            => GetDependenciesIdsAsync(workshopId, false, cancellationToken);

        public async Task<string[]> GetDependenciesIdsAsync(string workshopId, bool forceRefresh, CancellationToken cancellationToken = default)
        {
            // Same flattening as GetDependenciesIds. Cancellation and download failures propagate
            // to the caller as exceptions.
            var info = await LoadModAsync(workshopId, forceRefresh, cancellationToken).ConfigureAwait(false);
            if (info?.Required == null || info.Required.Count == 0) return Array.Empty<string>();
            var ids = new string[info.Required.Count];
            for (int i = 0; i < info.Required.Count; i++)
                ids[i] = info.Required[i].Id ?? string.Empty;
            return ids;
        }

        private static async Task<string> GetPageHtmlAsync(string url, CancellationToken cancellationToken)
        {
            // Retry with exponential backoff for transient network errors
            int attempt = 0;
            // Trace with a token that is never cancelled: attempt 1 fails and the loop waits 2^1 =
            // 2s, attempt 2 fails and it waits 2^2 = 4s, attempt 3 fails and the error is wrapped.
            // That makes at most three requests and six seconds of waiting.
            while (true)
            {
                // Checked before each attempt, so a cancelled token stops the loop with an
                // unwrapped OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;
                try
                {
                    using (var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false))
                    {
                        // A non-success status throws HttpRequestException, so replies such as 404
                        // or 503 are retried like connection failures.
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
                {
                    // If we are out of attempts or cancellation requested - wrap and throw
                    if (attempt >= 3 || cancellationToken.IsCancellationRequested)
                    {
                        // A cancelled caller token ends the retries at once, even on the first
                        // attempt. A timeout while the token is not cancelled counts as an
                        // ordinary failed attempt.
                        throw new SteamWorkshopException($"Не удалось получить страницу Steam Workshop по адресу '{url}' после {attempt} попыток. " +
                            "Проверьте подключение к интернету, доступ к Steam и настройки фаервола/антивируса.", ex);
                    }

                    // exponential backoff: 2^attempt seconds (2s,4s,...)
                    double delaySeconds = Math.Pow(2, attempt);
                    try
                    {
                        // Cancelling during the wait produces its own SteamWorkshopException,
                        // which carries the request failure that caused the wait.
                        await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw new SteamWorkshopException($"Загрузка страницы Steam Workshop по адресу '{url}' была отменена.", ex);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception other than a request or cancellation error ends the loop
                    // immediately, without a retry. Exceptions thrown from the catch block above
                    // are not caught here.
                    throw new SteamWorkshopException($"Неизвестная ошибка при получении страницы Steam Workshop '{url}': {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Accepts a non-blank string in which every character is a digit: '12345' passes, while '
        /// 12345', '12a' and an empty string fail.
        /// </summary>
        private static bool IsValidWorkshopId(string workshopId)
        {
            if (string.IsNullOrWhiteSpace(workshopId)) return false;
            foreach (var c in workshopId)
            {
                if (!char.IsDigit(c)) return false;
            }
            return true;
        }

        private static string ExtractTitle(HtmlDocument doc)
        {
            if (doc?.DocumentNode == null) return string.Empty;

            // Tries the item-title div first, then the og:title meta content, then the page title
            // element. A div that exists but has no text gives an empty title, and the fallbacks
            // are not tried.
            var node = doc.DocumentNode.SelectSingleNode("//div[contains(@class,'workshopItemTitle')]");
            string raw = null;

            if (node != null)
            {
                raw = node.InnerText;
            }
            else
            {
                // fallback on <title> or meta og:title
                var metaOg = doc.DocumentNode.SelectSingleNode("//meta[@property='og:title']");
                if (metaOg != null)
                {
                    raw = metaOg.GetAttributeValue("content", "");
                }
                else
                {
                    var titleNode = doc.DocumentNode.SelectSingleNode("//title");
                    if (titleNode != null)
                    {
                        raw = titleNode.InnerText;
                    }
                }
            }

            if (string.IsNullOrEmpty(raw)) return string.Empty;

            // Entities are decoded before trimming, so '&amp;' in a name becomes '&'. Example: a
            // page title of 'Steam Workshop::My Map' ends as 'My Map'.
            var title = HtmlEntity.DeEntitize(raw).Trim();
            // если <title> содержит route вида "Steam Workshop::Name", уберём префикс
            if (title.StartsWith("Steam Workshop::", StringComparison.OrdinalIgnoreCase))
            {
                title = title.Substring("Steam Workshop::".Length).Trim();
            }
            return title;
        }

        private static List<WorkshopDependency> ExtractDependencies(HtmlDocument doc)
        {
            var list = new List<WorkshopDependency>();
            if (doc?.DocumentNode == null) return list;

            // Ищем секцию с требуемыми предметами. На страницах Steam она может называться по-разному.
            var requiredSection = doc.DocumentNode.SelectSingleNode("//div[h2[contains(normalize-space(text()),'Required items')]]");
            // The first XPath matches a div with a direct h2 child whose text contains 'Required
            // items'. The class-based query runs only when that finds nothing.
            if (requiredSection == null)
            {
                // запасной вариант — элементы с классом requiredItems
                requiredSection = doc.DocumentNode.SelectSingleNode("//div[contains(@class,'requiredItems')]");
            }

            if (requiredSection == null) return list;

            // Only anchors inside the chosen section whose href contains 'filedetails' count.
            // SelectNodes returns null, not an empty collection, when nothing matches.
            var links = requiredSection.SelectNodes(".//a[contains(@href,'filedetails')]");
            if (links == null) return list;

            foreach (var a in links)
            {
                // Попробуем взять data-publishedfileid
                var id = a.GetAttributeValue("data-publishedfileid", null);

                if (string.IsNullOrEmpty(id))
                {
                    var href = a.GetAttributeValue("href", "");
                    if (string.IsNullOrEmpty(href)) continue;
                    // Example: the href '...?id=987654&searchtext=' gives the id '987654'. Links
                    // with no 'id=' followed by digits are skipped.
                    var m = IdRegex.Match(href);
                    if (!m.Success) continue;
                    id = m.Groups[1].Value;
                }

                // Also rejects a data-publishedfileid value that is not purely digits.
                if (!IsValidWorkshopId(id)) continue;

                var name = HtmlEntity.DeEntitize(a.InnerText).Trim();
                // An anchor with no visible text uses the id as its display name.
                if (string.IsNullOrEmpty(name)) name = id;

                // не добавляем дубликаты
                if (list.Exists(d => d.Id == id)) continue;

                // The first link for an id wins, so its name is kept when the same item is linked
                // more than once.
                list.Add(new WorkshopDependency { Id = id, Name = name });
            }

            return list;
        }
    }
}
