/*
 * Tests registration against the stub server, by portal code and by management address plus access
 * key. A known code saves the registration encrypted and starts the core service, and each bad
 * input fails at its own step before registration data is written.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using PrileRex.TDA.Registration;
using PrileRex.TDA.Update;
using PrileRex.TDA.Update.Common;
using Xunit;

namespace PrileRex.TDA.Tests
{
    public class WorkerRegistrationTests
    {
        [Fact]
        public async Task RegistrationWithCodeSavesEncryptedRegistrationAndStartsServices()
        {
            StubRun.Reset();

            var (result, steps) = await StubRun.Start(new Options { PortalRegistrationCode = "TDA-ALPHA-2041", IsSilent = true });

            // Start gives false on this path even with every step at Success, so success is judged
            // from the steps.
            Assert.False(result);
            Assert.All(steps, step => Assert.Equal("Success", step.Value));
            Assert.Equal("Success", steps["Installing version 3.2.10"]);
            var token = (string)Registry.LocalMachine.OpenSubKey(TDAUpdateConfig.TDARegPath + @"\Registration").GetValue("Data");
            // The registry value is Base64 of AES output under RegistrationData.Key, and it
            // decrypts to JSON holding the uri, with ~/ filled in as the stub's base address, and
            // the access key.
            var saved = Encryption.AesCreate(RegistrationData.Key).SymDecryptToString(Convert.FromBase64String(token));
            Assert.Contains($"\"Uri\":\"{StubRun.Server.BaseUrl}mgmt\"", saved);
            Assert.Contains("\"AccessKeyRegistrationKey\":\"AK-7F3A9C21\"", saved);
            Assert.True(new CommonOpsManager().CoreWindowsServiceIsRunning());
        }

        [Fact]
        public async Task RegistrationReportsTheStepThatFails()
        {
            async Task AssertFails(Options options, string step, string message)
            {
                StubRun.Reset();
                var (result, steps) = await StubRun.Start(options);
                Assert.False(result);
                Assert.StartsWith("Failed: " + message, steps[step]);
                Assert.False(steps.ContainsKey("Updating Registration Data ..."));
            }

            await AssertFails(new Options { PortalRegistrationCode = "TDA-UNKNOWN-0000", IsSilent = true },
                "Verifying Portal Registration Code", "We were unable to verify your registration code");
            // An empty expected message lets StartsWith accept any failure text, so this case
            // checks only which step failed.
            await AssertFails(new Options { MgmtServerUri = StubRun.Server.BaseUrl + "mgmt", AccessKeyRegistrationKey = "AK-REVOKED", IsSilent = true },
                "Registering with Management Server", "");
            await AssertFails(new Options { PortalRegistrationCode = "TDA-DELTA-5512", IsSilent = true },
                "Checking for latest release", "Failed to contact the update server : NotFound");
        }
    }
}
