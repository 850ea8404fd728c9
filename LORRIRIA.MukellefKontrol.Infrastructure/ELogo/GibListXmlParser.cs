/*
 * Reads a taxpayer list delivered as a ZIP archive and hands the parsed users and their aliases to
 * a caller-supplied callback in batches. The file-path and byte-array overloads only open a stream
 * and pass it to one of two stream parsers, one synchronous and one async, which do the same work.
 * Each parser streams the archive's first XML entry with an XmlReader and loads one matching user
 * element at a time into an XElement. It builds a GibUser from that element and lets ParseAliases
 * append GibAlias rows to the current batch. Every record from one call shares a single
 * DownloadedAt timestamp, and the return value is the number of users delivered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using NLog;
using LORRIRIA.MukellefKontrol.Core.Entities;

namespace LORRIRIA.MukellefKontrol.Infrastructure.ELogo
{
    /// <summary>
    /// GIB List API'den gelen ZIP iceriginden mukellef bilgilerini cikarir.
    /// Bellek tuketimini onlemek icin XmlReader ile streaming parse yapar.
    /// </summary>
    public class GibListXmlParser
    {
        /// <summary>
        /// One static logger is shared by all instances; it reports start, per-batch and completion
        /// counts.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Belirtilen batch boyutunda mukellefleri callback ile yield eder.
        /// </summary>
        public int ParseStreaming(string zipFilePath, string aliasType, int batchSize, Action<List<GibUser>, List<GibAlias>> onBatch)
        {
            // FileShare.Read lets other readers open the same file during the parse, and the 256
            // KB buffer reduces disk calls while the archive is read sequentially.
            using (var fileStream = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024))
            {
                return ParseStreamingFromStream(fileStream, aliasType, batchSize, onBatch);
            }
        }

        /// <summary>
        /// byte[] verisini ZIP olarak acar; belirtilen batch boyutunda mukellefleri callback ile yield eder.
        /// </summary>
        public int ParseStreaming(byte[] zipBytes, string aliasType, int batchSize, Action<List<GibUser>, List<GibAlias>> onBatch)
        {
            using (var ms = new MemoryStream(zipBytes))
            {
                return ParseStreamingFromStream(ms, aliasType, batchSize, onBatch);
            }
        }

        /// <summary>
        /// Async versiyon: ZIP dosyasindan mukellefleri okur.
        /// Batch doldugunda onBatchAsync callback'i cagrilir.
        /// </summary>
        public async Task<int> ParseStreamingAsync(string zipFilePath, string aliasType, int batchSize, Func<List<GibUser>, List<GibAlias>, Task> onBatchAsync)
        {
            using (var fileStream = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024))
            {
                // The await stays inside the using block, so the file stays open until every batch
                // callback has completed.
                return await ParseStreamingFromStreamAsync(fileStream, aliasType, batchSize, onBatchAsync);
            }
        }

        /// <summary>
        /// Async versiyon: ZIP stream'inden mukellefleri okur.
        /// </summary>
        private async Task<int> ParseStreamingFromStreamAsync(Stream zipStream, string aliasType, int batchSize, Func<List<GibUser>, List<GibAlias>, Task> onBatchAsync)
        {
            // Matching ignores case, so any casing of these names counts as a user record,
            // whatever namespace the element is in.
            var userElementNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "User", "GibUserType", "GibUser", "user", "GibUserInfoType"
            };

            int totalUsers = 0;
            int totalAliases = 0;

            // A negative batchSize makes this constructor throw. With batchSize 0 the batch check
            // later is true after every add, so each user is delivered in its own batch. The alias
            // capacity is only an initial size: a batch can hold any number of aliases.
            var users = new List<GibUser>(batchSize);
            var aliases = new List<GibAlias>(batchSize * 2);
            // The time is taken once, so every user and alias from this parse carries the same
            // DownloadedAt value.
            var now = DateTime.Now;

            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                // The first entry whose name ends in .xml wins. If there is none, the first entry
                // of any kind is used, and an empty archive yields null.
                var zipEntry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                               ?? archive.Entries.FirstOrDefault();

                if (zipEntry == null)
                {
                    Logger.Warn("ZIP içinde XML dosyası bulunamadı.");
                    // Returns without calling the callback at all, so the caller gets no empty
                    // batch.
                    return 0;
                }

                Logger.Info("{AliasType} streaming parse başlıyor: {FileName}", aliasType, zipEntry.FullName);

                using (var entryStream = zipEntry.Open())
                {
                    var settings = new XmlReaderSettings
                    {
                        IgnoreWhitespace = true,
                        IgnoreComments = true,
                        IgnoreProcessingInstructions = true
                    };

                    using (var xmlReader = XmlReader.Create(entryStream, settings))
                    {
                        // XNode.ReadFrom leaves the reader on the node after the element it
                        // consumed. When that node is already the next user element, another
                        // Read() would skip it. This flag makes the loop test the current node
                        // instead.
                        bool alreadyOnElement = false;

                        while (alreadyOnElement || xmlReader.Read())
                        {
                            alreadyOnElement = false;

                            if (xmlReader.NodeType == XmlNodeType.Element && userElementNames.Contains(xmlReader.LocalName))
                            {
                                // Only this one user subtree is held in memory; ReadFrom moves the
                                // reader past its end tag.
                                var userEl = (XElement)XNode.ReadFrom(xmlReader);

                                var identifier = GetChildValue(userEl, "Identifier");
                                // A user with no usable Identifier is dropped along with its
                                // aliases, but the reader position check still runs so the next
                                // sibling is not lost.
                                if (string.IsNullOrEmpty(identifier))
                                {
                                    if (xmlReader.NodeType == XmlNodeType.Element) alreadyOnElement = true;
                                    continue;
                                }

                                // Missing text fields become empty strings, and a missing or
                                // unparseable FirstCreationTime becomes DateTime.MinValue.
                                var user = new GibUser
                                {
                                    Identifier = identifier.Trim(),
                                    Title = GetChildValue(userEl, "Title") ?? "",
                                    Type = GetChildValue(userEl, "Type") ?? "",
                                    FirstCreationTime = ParseDate(GetChildValue(userEl, "FirstCreationTime")),
                                    AccountType = GetChildValue(userEl, "AccountType") ?? "",
                                    DownloadedAt = now
                                };

                                users.Add(user);

                                // Aliases go into the same batch as their owner, so a user and its
                                // aliases are always delivered together.
                                ParseAliases(userEl, user.Identifier, aliasType, now, aliases);

                                // Batches are cut by user count alone. For example, batchSize 1000
                                // with 2500 valid users gives callbacks of 1000 and 1000 here, and
                                // 500 after the loop.
                                if (users.Count >= batchSize)
                                {
                                    totalUsers += users.Count;
                                    totalAliases += aliases.Count;

                                    Logger.Debug("{AliasType} batch: {UserCount} mükellef, {AliasCount} etiket (toplam: {Total})",
                                        aliasType, users.Count, aliases.Count, totalUsers);

                                    // The callback completes before new lists are created. The
                                    // delivered lists are replaced, not cleared, so the callback
                                    // may keep references to them.
                                    await onBatchAsync(users, aliases);

                                    users = new List<GibUser>(batchSize);
                                    aliases = new List<GibAlias>(batchSize * 2);
                                }

                                if (xmlReader.NodeType == XmlNodeType.Element) alreadyOnElement = true;
                            }
                        }
                    }
                }
            }

            // Flushes the remainder. When the count is an exact multiple of batchSize, or no users
            // were found, no extra callback is made.
            if (users.Count > 0)
            {
                totalUsers += users.Count;
                totalAliases += aliases.Count;
                await onBatchAsync(users, aliases);
            }

            Logger.Info("{AliasType} parse tamamlandı: {UserCount} mükellef, {AliasCount} etiket.",
                aliasType, totalUsers, totalAliases);

            // Only users are counted in the result; the alias total is just logged.
            return totalUsers;
        }

        /// <summary>
        /// Follows ParseStreamingFromStreamAsync step for step but invokes onBatch synchronously. A
        /// change to the parsing rules has to be made in both methods to keep their results
        /// identical.
        /// </summary>
        private int ParseStreamingFromStream(Stream zipStream, string aliasType, int batchSize, Action<List<GibUser>, List<GibAlias>> onBatch)
        {
            var userElementNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "User", "GibUserType", "GibUser", "user", "GibUserInfoType"
            };

            int totalUsers = 0;
            int totalAliases = 0;

            var users = new List<GibUser>(batchSize);
            var aliases = new List<GibAlias>(batchSize * 2);
            var now = DateTime.Now;

            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                var zipEntry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                               ?? archive.Entries.FirstOrDefault();

                if (zipEntry == null)
                {
                    Logger.Warn("ZIP içinde XML dosyası bulunamadı.");
                    return 0;
                }

                Logger.Info("{AliasType} streaming parse başlıyor: {FileName}", aliasType, zipEntry.FullName);

                using (var entryStream = zipEntry.Open())
                {
                    var settings = new XmlReaderSettings
                    {
                        IgnoreWhitespace = true,
                        IgnoreComments = true,
                        IgnoreProcessingInstructions = true
                    };

                    using (var xmlReader = XmlReader.Create(entryStream, settings))
                    {
                        bool alreadyOnElement = false;

                        while (alreadyOnElement || xmlReader.Read())
                        {
                            alreadyOnElement = false;

                            if (xmlReader.NodeType == XmlNodeType.Element && userElementNames.Contains(xmlReader.LocalName))
                            {
                                // Materializes one user subtree; the reader now sits after its end
                                // tag, which the check at the bottom of this block relies on.
                                var userEl = (XElement)XNode.ReadFrom(xmlReader);

                                var identifier = GetChildValue(userEl, "Identifier");
                                if (string.IsNullOrEmpty(identifier))
                                {
                                    if (xmlReader.NodeType == XmlNodeType.Element) alreadyOnElement = true;
                                    continue;
                                }

                                var user = new GibUser
                                {
                                    Identifier = identifier.Trim(),
                                    Title = GetChildValue(userEl, "Title") ?? "",
                                    Type = GetChildValue(userEl, "Type") ?? "",
                                    FirstCreationTime = ParseDate(GetChildValue(userEl, "FirstCreationTime")),
                                    AccountType = GetChildValue(userEl, "AccountType") ?? "",
                                    DownloadedAt = now
                                };

                                users.Add(user);

                                ParseAliases(userEl, user.Identifier, aliasType, now, aliases);

                                if (users.Count >= batchSize)
                                {
                                    totalUsers += users.Count;
                                    totalAliases += aliases.Count;

                                    Logger.Debug("{AliasType} batch: {UserCount} mükellef, {AliasCount} etiket (toplam: {Total})",
                                        aliasType, users.Count, aliases.Count, totalUsers);

                                    onBatch(users, aliases);

                                    users = new List<GibUser>(batchSize);
                                    aliases = new List<GibAlias>(batchSize * 2);
                                }

                                // Same reader position rule as in the async loop: reuse the
                                // current node when it is already an element.
                                if (xmlReader.NodeType == XmlNodeType.Element) alreadyOnElement = true;
                            }
                        }
                    }
                }
            }

            if (users.Count > 0)
            {
                totalUsers += users.Count;
                totalAliases += aliases.Count;
                onBatch(users, aliases);
            }

            Logger.Info("{AliasType} parse tamamlandı: {UserCount} mükellef, {AliasCount} etiket.",
                aliasType, totalUsers, totalAliases);

            return totalUsers;
        }

        /// <summary>
        /// Appends to the caller's list rather than returning a new one, so the batch accumulates
        /// aliases across users.
        /// </summary>
        private void ParseAliases(XElement userEl, string identifier, string baseAliasType, DateTime now, List<GibAlias> aliases)
        {
            // Document elements are found at any depth under the user, and the list is
            // materialized so its count can select the fallback below.
            var documents = userEl.Descendants()
                .Where(e => e.Name.LocalName.Equals("Document", StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var doc in documents)
            {
                // A Document without a type attribute gets an empty type and therefore falls
                // through to the base alias type.
                var docType = doc.Attribute("type")?.Value ?? "";
                
                // E-Irsaliye (DespatchAdvice) icin alias type'ini ayri etiketliyoruz.
                string docAliasType;
                if (docType.Equals("DespatchAdvice", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, a base type of X becomes X_DESP for a DespatchAdvice document,
                    // so despatch aliases stay separate from the others.
                    docAliasType = baseAliasType + "_DESP";
                }
                else
                {
                    docAliasType = baseAliasType;
                }

                // Only direct Alias children that have child elements are taken; an Alias holding
                // bare text is ignored here.
                var aliasElements = doc.Elements()
                    .Where(e => e.Name.LocalName.Equals("Alias", StringComparison.OrdinalIgnoreCase) && e.HasElements)
                    .ToList();

                foreach (var aliasEl in aliasElements)
                {
                    // Tries Name, then AliasName, then a nested Alias element, and takes the first
                    // non-blank value.
                    var aliasName = GetChildValue(aliasEl, "Name", "AliasName", "Alias");
                    if (!string.IsNullOrEmpty(aliasName))
                    {
                        aliases.Add(new GibAlias
                        {
                            Identifier = identifier,
                            AliasName = aliasName.Trim(),
                            AliasType = docAliasType,
                            CreationTime = ParseDate(GetChildValue(aliasEl, "CreationTime")),
                            DeletionTime = ParseNullableDate(GetChildValue(aliasEl, "DeletionTime")),
                            DownloadedAt = now
                        });
                    }
                }
            }

            // Fallback: Document etiketi yoksa her Alias'i temel aliasType ile ekle.
            if (documents.Count == 0)
            {
                // This fallback runs only when the user has no Document element at all. A user
                // whose Documents hold no aliases gets none, because this search is skipped.
                var aliasElements = userEl.Descendants()
                    .Where(e => e.Name.LocalName.Equals("Alias", StringComparison.OrdinalIgnoreCase) && e.HasElements)
                    .ToList();

                foreach (var aliasEl in aliasElements)
                {
                    var aliasName = GetChildValue(aliasEl, "Name", "AliasName", "Alias");
                    if (!string.IsNullOrEmpty(aliasName))
                    {
                        aliases.Add(new GibAlias
                        {
                            Identifier = identifier,
                            AliasName = aliasName.Trim(),
                            AliasType = baseAliasType,
                            CreationTime = ParseDate(GetChildValue(aliasEl, "CreationTime")),
                            DeletionTime = ParseNullableDate(GetChildValue(aliasEl, "DeletionTime")),
                            DownloadedAt = now
                        });
                    }
                }
            }
        }

        /// <summary>
        /// For each name in order, a direct child is preferred before a match at any depth. Matches
        /// whose text is blank are skipped, and the first non-blank value is returned untrimmed.
        /// Value joins all text inside the element, so a match with nested children returns their
        /// concatenated text. Null means no name matched.
        /// </summary>
        private string GetChildValue(XElement parent, params string[] localNames)
        {
            foreach (var name in localNames)
            {
                var el = parent.Elements()
                    .FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (el != null && !string.IsNullOrWhiteSpace(el.Value))
                    return el.Value;

                el = parent.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (el != null && !string.IsNullOrWhiteSpace(el.Value))
                    return el.Value;
            }
            return null;
        }

        private DateTime ParseDate(string value)
        {
            // Parsing uses DateTime.TryParse with the current culture; empty or unparseable text
            // yields DateTime.MinValue instead of an exception.
            if (string.IsNullOrEmpty(value)) return DateTime.MinValue;
            if (DateTime.TryParse(value, out var date)) return date;
            return DateTime.MinValue;
        }

        private DateTime? ParseNullableDate(string value)
        {
            // Unlike ParseDate, this returns null for empty or unparseable text, so a missing
            // DeletionTime stays distinct from any real date.
            if (string.IsNullOrEmpty(value)) return null;
            if (DateTime.TryParse(value, out var date)) return date;
            return null;
        }
    }
}
