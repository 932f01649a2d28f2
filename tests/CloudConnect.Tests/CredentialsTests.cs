/*
 * Tests the registry credential store. A user ID, password and domain written with PutUidPwd read
 * back unchanged, while the stored USERID and USERPASSWORD values hold neither in plain text. A
 * USERID value that is valid Base64 but was not written by the store reads back as an empty ID
 * rather than throwing.
 */
using CloudConnect.Win32;
using Microsoft.Win32;
using Xunit;

namespace CloudConnect.Tests
{
    public class CredentialsTests
    {
        [Fact]
        public void StoredCredentialsComeBackAndAreNotPlainText()
        {
            RegistryHandler.PutUidPwd("alice@example", "s3cret", "pc-1", "gateway.example");

            Assert.Equal("alice@example", RegistryHandler.GetUid("pc-1"));
            Assert.Equal("s3cret", RegistryHandler.GetPwd("pc-1"));
            Assert.Equal("gateway.example", RegistryHandler.GetDomain());
            Assert.DoesNotContain("alice", RegistryHandler.getString("USERID"));
            Assert.DoesNotContain("s3cret", RegistryHandler.getString("USERPASSWORD"));

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryHandler.APPKEY))
            {
                key.SetValue("USERID", "bm90IGEgY2lwaGVyIHRleHQ=");
            }
            Assert.Equal("", RegistryHandler.GetUid("pc-1"));
        }
    }
}
