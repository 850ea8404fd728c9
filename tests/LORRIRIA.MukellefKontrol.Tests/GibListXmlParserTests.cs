/*
 * Checks the list parser against a zip that holds one XML user list, through two entry points: the
 * asynchronous one that takes a file path and the synchronous one that takes bytes. The zip is
 * built in memory and written to a temporary file for the async call, and that file is deleted in
 * finally. Both calls hand batches of users and aliases to a callback. The async call uses a batch
 * size of 1 and the sync call uses 100, and the test requires the same users and aliases in the
 * same order, so batch size must not change the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Infrastructure.ELogo;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    public class GibListXmlParserTests
    {
        // Bitisik iki User, kimliksiz bir User, Invoice ve DespatchAdvice belgeleri, silinmis bir etiket.
        private const string ListXml =
            "<UserList><User><Identifier>1111111111</Identifier><Title>ALFA A.S.</Title><Type>Ozel</Type>" +
            "<FirstCreationTime>2020-01-02T10:00:00</FirstCreationTime><AccountType>Kagit</AccountType><Documents>" +
            "<Document type=\"Invoice\"><Alias><Name>urn:mail:alfa@gb</Name><CreationTime>2020-01-02T10:00:00</CreationTime></Alias>" +
            "<Alias><Name>urn:mail:eski@gb</Name><CreationTime>2019-01-01T00:00:00</CreationTime><DeletionTime>2021-05-06T07:08:09</DeletionTime></Alias></Document>" +
            "<Document type=\"DespatchAdvice\"><Alias><Name>urn:mail:alfairs@gb</Name><CreationTime>2021-03-04T00:00:00</CreationTime></Alias></Document>" +
            "</Documents></User><User><Identifier>22222222222</Identifier><Title>VELI BEY</Title><Documents>" +
            "<Document type=\"Invoice\"><Alias><Name>urn:mail:veli@gb</Name><CreationTime>2022-02-02T00:00:00</CreationTime></Alias></Document>" +
            "</Documents></User><User><Title>KIMLIKSIZ</Title></User></UserList>";

        /// <summary>
        /// The archive is opened with leaveOpen true, so disposing it writes the end of the zip
        /// while the MemoryStream stays open. ToArray is called only after that, so the returned
        /// bytes hold a complete archive.
        /// </summary>
        private static byte[] BuildZip()
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zip.CreateEntry("list.xml").Open(), Encoding.UTF8))
                    writer.Write(ListXml);
                return ms.ToArray();
            }
        }

        [Fact]
        public async Task ParseStreamingAsync_ReadsUsersAndAliases_AndByteOverloadAgrees()
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, BuildZip());
            var users = new List<GibUser>();
            var aliases = new List<GibAlias>();
            try
            {
                // The batch size of 1 makes the callback run once per user, which exercises the
                // batch boundaries.
                var count = await new GibListXmlParser().ParseStreamingAsync(path, "GB", 1,
                    (u, a) => { users.AddRange(u); aliases.AddRange(a); return Task.CompletedTask; });
                // The XML has three User elements, but the result is 2 because the one without an
                // Identifier is left out of both the count and the user list.
                Assert.Equal(2, count);
            }
            finally { File.Delete(path); }

            Assert.Equal(new[] { "1111111111", "22222222222" }, users.Select(u => u.Identifier));
            Assert.Equal("ALFA A.S.", users[0].Title);
            Assert.Equal(new DateTime(2020, 1, 2, 10, 0, 0), users[0].FirstCreationTime);

            // Expects 4 aliases: two from the first user's Invoice document, one from its
            // DespatchAdvice document and one from the second user. The alias with a deletion time
            // is still included.
            Assert.Equal(4, aliases.Count);
            var deleted = aliases.Single(a => a.AliasName == "urn:mail:eski@gb");
            // AliasType comes from the argument passed to the parser, "GB". An alias from a
            // DespatchAdvice document gets "_DESP" appended, giving "GB_DESP".
            Assert.Equal("GB", deleted.AliasType);
            Assert.Equal(new DateTime(2021, 5, 6, 7, 8, 9), deleted.DeletionTime);
            var desp = aliases.Single(a => a.AliasName == "urn:mail:alfairs@gb");
            Assert.Equal("GB_DESP", desp.AliasType);
            Assert.Equal(new DateTime(2021, 3, 4), desp.CreationTime);
            // An alias without a DeletionTime element yields null, not a default date.
            Assert.Null(aliases.Single(a => a.Identifier == "22222222222").DeletionTime);

            var syncUsers = new List<GibUser>();
            var syncAliases = new List<GibAlias>();
            // The sync overload reads the same zip from bytes with a batch size of 100, so all
            // users arrive in one callback.
            var syncCount = new GibListXmlParser().ParseStreaming(BuildZip(), "GB", 100,
                (u, a) => { syncUsers.AddRange(u); syncAliases.AddRange(a); });
            Assert.Equal(2, syncCount);
            Assert.Equal(users.Select(u => u.Identifier), syncUsers.Select(u => u.Identifier));
            // Aliases are compared as concatenated name, type and deletion-time strings, so both
            // overloads must emit them in the same order.
            Assert.Equal(aliases.Select(a => a.AliasName + a.AliasType + a.DeletionTime),
                syncAliases.Select(a => a.AliasName + a.AliasType + a.DeletionTime));
        }
    }
}
