using System.IO;
using NUnit.Framework;
using loginManagerUtils;
using SwymServer;

namespace Security.Tests
{
    public class LauncherInfoTests
    {
        [Test]
        public void InitializeLauncherInfoReadsTheLauncherParametersFile()
        {
            string file = SWSystemHelper.GetLauncherParamsFile();
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<SWXAppLauncher><Eenvironment T3DSWYMER_CAS_URL=\"http://127.0.0.1:9/pp\"/>" +
                "<Params CasCookie=\"TGT-1\" MyAppsURL=\"http://127.0.0.1:9/apps\" Tenant=\"R1\"/></SWXAppLauncher>");
            try
            {
                Assert.IsTrue(SWHttpService.InitializeLauncherInfo());
                Assert.AreEqual("http://127.0.0.1:9/pp", SWHttpService.GetPassportUrl());
                Assert.AreEqual("http://127.0.0.1:9/apps", SWHttpService.GetmyAppsURL());
                Assert.AreEqual("R1", SWHttpService.mTenant);
                Assert.AreEqual("TGT-1", SWHttpService.mCASCookie);

                // Its myApps does not answer: no compass apps list, so no platform URL.
                SWHttpService.mPlatformURL = null;
                Assert.IsNull(new DraroTia.LoginManagerClient().getPlatformURL());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Test]
        public void MissingLauncherFileHasNoTimeStampAndFailsToLoad()
        {
            string file = SWSystemHelper.GetLauncherParamsFile();
            File.Delete(file);
            Assert.AreEqual(0, SWSystemHelper.GetFileTimeStamp(file));
            Assert.IsFalse(SWHttpService.GetSWXAppLauncherInfo());
        }
    }
}
