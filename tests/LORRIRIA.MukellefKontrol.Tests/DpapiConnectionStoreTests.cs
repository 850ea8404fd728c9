/*
 * TestSqlConnectionAsync is expected to report true with the test host's SQL account, and false
 * rather than an exception when only the password is changed.
 */
using System.Threading.Tasks;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    public class DpapiConnectionStoreTests
    {
        [Fact]
        public async Task TestSqlConnectionAsync_TrueForTheAccount_FalseForWrongPassword()
        {
            Assert.True(await TestHosts.Store(TestHosts.Settings()).TestSqlConnectionAsync());

            var wrong = TestHosts.Settings();
            wrong.SqlPassword = "yanlis-sifre";
            Assert.False(await TestHosts.Store(wrong).TestSqlConnectionAsync());
        }
    }
}
