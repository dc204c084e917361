using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZenvaTra.Tests
{
    public class StartTests
    {
        [Fact]
        public void LicenseStatusOnANewMachineIsBeta()
        {
            // Even with no env given, Start supplies a fresh licence folder and home, which is
            // what a new machine looks like.
            int rc = Programm.Start(out string o, null, "--license-status");
            var j = Programm.Json(o);
            Assert.Equal(0, rc);
            Assert.Equal("beta", j["status"]);
        }

        [Fact]
        public void GdriveRootPrintsTheFolderOfTheSetting()
        {
            string d = Programm.NeuerOrdner("drive");
            int rc = Programm.Start(out string o, new Dictionary<string, string> { { "SPIRIT_GDRIVE_ROOT", d } }, "--gdrive-root");
            Assert.Equal(0, rc);
            Assert.Equal(d, Programm.Json(o)["gdrive"]);
        }

        [Fact]
        public void SelfTestPassesEveryCheck()
        {
            // Runs with an empty working folder, so nothing from the checkout can be picked up
            // from the current directory.
            int rc = Programm.Start(out string o, null, null, Programm.NeuerOrdner("cwd"), false, "--self-test");
            Assert.Equal(0, rc);
            Assert.Equal("SELF_TEST_V211_OK", Programm.Json(o)["status"]);
        }
    }
}
