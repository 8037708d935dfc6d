/*
 * Decides which subscription servers a connection may use. Key identifies a server by a hash of
 * its outbound settings, and ExitCountry reads a country code from its display name. SessionPool
 * narrows the list to a preferred server plus others with the same name or exit country.
 * ForConnection picks one exact server or the automatic set, and RecoveryCandidates widens the
 * choice after repeated failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VelsaFen
{
    internal static class ServerChoice
    {
        /// <summary>
        /// ExitCountry returns the first rule that matches while enumerating this dictionary, so a
        /// name matching several patterns gets the earlier entry. Anchored patterns match only a
        /// whole cleaned exit name.
        /// </summary>
        static readonly Dictionary<string, Regex> countryRules = new Dictionary<string, Regex>
        {
            { "AE", new Regex("United Arab Emirates|\\bUAE\\b|Dubai|ОАЭ|Эмират|Дубай", RegexOptions.IgnoreCase) },
            { "NL", new Regex("Amsterdam|\\bAMS\\d*\\b|Netherlands|Амстердам|Нидерланд|^Обход(?:\\s*2)?$", RegexOptions.IgnoreCase) },
            { "FI", new Regex("Finland|\\bFIN\\d*\\b|Helsinki|Финлянд|Хельсинки", RegexOptions.IgnoreCase) },
            { "DE", new Regex("Germany|Frankfurt|Berlin|Германи|Франкфурт|Берлин", RegexOptions.IgnoreCase) },
            { "AT", new Regex("Vienna|Austria|Вена|Австри", RegexOptions.IgnoreCase) },
            { "KZ", new Regex("Kazakhstan|Almaty|Astana|Казахстан|Алматы|Алма-Ата|Астана", RegexOptions.IgnoreCase) },
            { "CH", new Regex("Switzerland|Z[uü]rich|Швейцари|Цюрих", RegexOptions.IgnoreCase) },
            { "PL", new Regex("Poland|Warsaw|Польш|Варшава", RegexOptions.IgnoreCase) },
            { "FR", new Regex("France|Paris|Франци|Париж", RegexOptions.IgnoreCase) },
            { "GB", new Regex("London|United Kingdom|Лондон|Великобрит", RegexOptions.IgnoreCase) },
            { "US", new Regex("United States|\\bUSA\\b|США|New York", RegexOptions.IgnoreCase) },
            { "SE", new Regex("Sweden|Stockholm|Швеци|Стокгольм", RegexOptions.IgnoreCase) },
            { "JP", new Regex("Japan|Tokyo|Япони|Токио", RegexOptions.IgnoreCase) },
            { "TR", new Regex("Turkey|Istanbul|Турци|Стамбул", RegexOptions.IgnoreCase) },
            { "SG", new Regex("Singapore|Сингапур", RegexOptions.IgnoreCase) },
            { "HK", new Regex("Hong\\s*Kong|Гонконг", RegexOptions.IgnoreCase) },
            { "RU", new Regex("^RUS$|Россия", RegexOptions.IgnoreCase) }
        };

        internal static string Key(Node n)
        {
            // The tag field is left out, so servers that differ only by tag share a key. Keys are
            // sorted before serialising, so field order does not change the hash. The result is 64
            // uppercase hex digits.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Json.Write(n.Outbound.Where(p => p.Key != "tag").OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.Value))))).Replace("-", "");
        }

        internal static string ExitCountry(string name)
        {
            // Only the last arrow-separated segment, the exit, is classified. A multi-country exit
            // returns null.
            string[] parts = Regex.Split(name ?? "", "\\s*[⇒→]\\s*");
            string exit = parts.Last().Trim();
            if (Regex.IsMatch(exit, "Разные страны|Multi.?country|Multiple countries", RegexOptions.IgnoreCase))
                return null;
            StringBuilder flags = new StringBuilder();
            StringBuilder clean = new StringBuilder();
            for (int i = 0; i < exit.Length; i++)
            {
                if (char.IsSurrogatePair(exit, i))
                {
                    int code = char.ConvertToUtf32(exit, i);
                    // U+1F1E6 to U+1F1FF are the regional indicator letters that pair into flag
                    // emoji. Each one becomes a letter from A to Z, and i++ skips its low
                    // surrogate so nothing of it reaches the clean text.
                    if (code >= 127462 && code <= 127487)
                    {
                        flags.Append((char)('A' + code - 127462));
                        i++;
                        continue;
                    }
                }
                clean.Append(exit[i]);
            }
            exit = clean.ToString().Trim();
            // A leading RUS prefix is stripped only from single-segment names. For example,
            // RUS-FIN1 becomes FIN1, which the FI rule then matches.
            if (parts.Length == 1)
                exit = Regex.Replace(exit, "^(?:[wx])?RUS[-_\\s]+", "", RegexOptions.IgnoreCase);
            string candidate = exit.ToUpperInvariant();
            // A bare two-letter name counts as the code itself only when BoostReserve.Foreign
            // accepts it or it is RU.
            if (candidate.Length == 2 && (BoostReserve.Foreign(candidate) || candidate == "RU"))
                return candidate;
            foreach (KeyValuePair<string, Regex> rule in countryRules)
                if (rule.Value.IsMatch(exit))
                    return rule.Key;
            // Flags are the last resort, and the last flag wins: flags for FI then DE give FIDE,
            // which returns DE.
            return flags.Length >= 2 ? flags.ToString(flags.Length - 2, 2) : null;
        }

        internal static Subscription SessionPool(Subscription all, Preferences settings)
        {
            if (string.IsNullOrEmpty(settings.PreferredServer))
                return new Subscription
                {
                    Nodes = all.Nodes.Where(n => !Subscription.IsManualExcluded(n.Name)).ToList(),
                    Excluded = all.Excluded,
                    Unsupported = all.Unsupported
                };

            Node exact = all.Nodes.FirstOrDefault(n => Key(n) == settings.PreferredServer);
            // If the saved key no longer matches any node, the saved name stands in, so same-name
            // and same-country servers are still gathered. The pool may come out empty without an
            // error here.
            string name = exact == null ? settings.PreferredServerName : exact.Name;
            string country = ExitCountry(name);
            List<Node> pool = all.Nodes.Where(n => !Subscription.IsManualExcluded(n.Name) && (n == exact || n.Name == name || (country != null && ExitCountry(n.Name) == country)))
                .OrderByDescending(n => n == exact).ToList();
            return new Subscription { Nodes = pool, Excluded = all.Excluded, Unsupported = all.Unsupported };
        }

        internal static Subscription WithFallbacks(Subscription all, string selected)
        {
            // Only manual exclusions are dropped here. An empty result throws instead of returning
            // an empty pool.
            List<Node> nodes = all.Nodes.Where(n => !Subscription.IsManualExcluded(n.Name)).ToList();
            if (nodes.Count == 0)
                throw new InvalidOperationException("Нет доступных серверов для подключения.");
            return new Subscription { Nodes = nodes, Excluded = all.Excluded, Unsupported = all.Unsupported };
        }

        internal static Subscription RecoveryCandidates(Subscription all, string preferred, int failures)
        {
            Node exact = all.Nodes.FirstOrDefault(n => Key(n) == preferred);
            // With fewer than three failures, a preferred server that still exists is retried
            // alone. This result carries no Excluded or Unsupported lists.
            if (exact != null && failures < 3)
                return new Subscription { Nodes = new List<Node> { exact } };
            // Otherwise all other servers are offered. From three failures on, only manual
            // exclusions are dropped; below three the stricter IsExcluded applies. If no
            // candidates remain, the input is returned unchanged.
            List<Node> others = all.Nodes.Where(n => Key(n) != preferred &&
                (failures >= 3 ? !Subscription.IsManualExcluded(n.Name) : !Subscription.IsExcluded(n.Name))).ToList();
            return others.Count > 0 ? new Subscription { Nodes = others } : all;
        }

        internal static Subscription ForConnection(Subscription all, string selected)
        {
            // Anti-jam servers are never used here. With no selection, excluded servers are
            // skipped; otherwise only the server whose Key equals selected remains.
            List<Node> nodes = all.Nodes.Where(n => !Subscription.IsAntiJam(n.Name) &&
                (string.IsNullOrEmpty(selected) ? !Subscription.IsExcluded(n.Name) : Key(n) == selected)).ToList();
            if (nodes.Count == 0)
                throw new InvalidOperationException(string.IsNullOrEmpty(selected) ?
                    "Нет серверов для автоматического выбора. Выберите локацию вручную." :
                    "Выбранный сервер больше недоступен. Выберите другой или включите автоматический выбор.");
            return new Subscription { Nodes = nodes, Excluded = all.Excluded, Unsupported = all.Unsupported };
        }
    }
}
