/*
 * Tests the evaluation and registration rules of NetMemProfilerRegDataProvider against status
 * bytes written straight to the registry, and the packing of key fields in RegistrationData. Most
 * tests point the provider at a per-instance HKCU key and fake stored data: they take
 * RegistrationStatus.GetRawData and overwrite the last day of use at a fixed offset. Dispose
 * deletes that key. One test uses the product's real save location and restores afterwards
 * whatever it found there.
 */
using System;
using GaltaVan.Licensing;
using GaltaVan.NetMemProfiler.Licensing;
using Microsoft.Win32;
using Xunit;

namespace GaltaVan.Tests
{
    /// <summary>
    /// The stored registration status as the provider reads, updates and saves it, and the key
    /// data that RegistrationData packs. Each test keeps its data under its own HKCU key.
    /// </summary>
    public class LicensingTests : IDisposable
    {
        /// <summary>
        /// The product description that every status built or read here is tied to.
        /// </summary>
        private static readonly ProductLicenseInfo LicenseInfo = NetMemProfilerLicenseData.LicenseInfo;

        /// <summary>
        /// Offset of the last day of use in GetRawData: state (4), two empty strings (1 + 1),
        /// usage days left (4) and three file times (24).
        /// </summary>
        private const int LastUsageDayOffset = 34;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own key. The false
        /// passed in Dispose stops DeleteSubKeyTree from throwing when a test never stored
        /// anything.
        /// </summary>
        private readonly string testKey = "Software\\GaltaVanTests-" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(this.testKey, false);
        }

        private static int Today
        {
            // Whole days since RegistrationData.BaseTime in UTC, rounded down: the same unit as
            // the stored last day of use. Today - 3 therefore means three days ago.
            get { return (int) Math.Floor((DateTime.UtcNow - RegistrationData.BaseTime).TotalDays); }
        }

        private void Store(byte[] data)
        {
            // CreateSubKey opens the key or creates it, and the status is stored as a binary value
            // under the provider's value name.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(this.testKey))
                key.SetValue(NetMemProfilerRegDataProvider.RegistrationStatusValueName, data, RegistryValueKind.Binary);
        }

        private byte[] Stored()
        {
            // Reads back the stored bytes, so a test can see what the provider wrote.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(this.testKey))
                return (byte[]) key.GetValue(NetMemProfilerRegDataProvider.RegistrationStatusValueName);
        }

        /// <summary>
        /// A stored evaluation whose last day of use is set to the given day.
        /// </summary>
        private void StoreEvaluation(int usageDaysLeft, int lastUsageDay)
        {
            var status = new RegistrationStatus(LicenseInfo) { UsageDaysLeft = usageDaysLeft };
            byte[] data = status.GetRawData();
            // BitConverter writes the day as 4 bytes in the machine's byte order over the field at
            // offset 34, so the provider sees a last day of use chosen by the test.
            BitConverter.GetBytes(lastUsageDay).CopyTo(data, LastUsageDayOffset);
            Store(data);
        }

        private RegistrationStatus Get(bool startEvaluation)
        {
            // The provider searches only the test key. startEvaluation decides whether a missing
            // status starts a new evaluation.
            return NetMemProfilerRegDataProvider.GetRegistrationStatus(LicenseInfo, new[] { this.testKey }, startEvaluation);
        }

        [Fact]
        public void NewEvaluationIsSavedAndReadBack()
        {
            // Records whether the parent key, the save key and its value already existed, so the
            // finally block can put the registry back as it was.
            string saveKey = NetMemProfilerLicenseData.SaveLicenseKeyLocations[0];
            // The parent is the save path up to its last backslash.
            string parentKey = saveKey.Substring(0, saveKey.LastIndexOf('\\'));
            bool parentExisted, saveKeyExisted;
            object oldValue = null;
            using (RegistryKey parent = Registry.CurrentUser.OpenSubKey(parentKey))
                parentExisted = parent != null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(saveKey))
            {
                saveKeyExisted = key != null;
                oldValue = key?.GetValue(NetMemProfilerRegDataProvider.RegistrationStatusValueName);
            }
            try
            {
                // The test key is empty, so Get(true) starts an evaluation. The next lines find it
                // under the save location, not the test key, which shows where the provider saves
                // it.
                Assert.Equal(RegistrationState.EvaluatingEnterprise, Get(true).State);

                RegistrationStatus status = NetMemProfilerRegDataProvider.GetRegistrationStatus(LicenseInfo, new[] { saveKey }, false);
                Assert.True(status.IsEvaluating);
                Assert.Equal(RegistrationState.EvaluatingEnterprise, status.State);
                // A fresh evaluation starts with 7 usage days.
                Assert.Equal(7, status.UsageDaysLeft);
            }
            finally
            {
                // Undoes only what the test created: the parent key if it was new, otherwise the
                // save key if it was new, otherwise the old value (deleted if there was none).
                if (!parentExisted)
                    Registry.CurrentUser.DeleteSubKeyTree(parentKey, false);
                else if (!saveKeyExisted)
                    Registry.CurrentUser.DeleteSubKeyTree(saveKey, false);
                else
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(saveKey, true))
                    {
                        if (oldValue == null)
                            key.DeleteValue(NetMemProfilerRegDataProvider.RegistrationStatusValueName, false);
                        else
                            key.SetValue(NetMemProfilerRegDataProvider.RegistrationStatusValueName, oldValue, RegistryValueKind.Binary);
                    }
            }
        }

        [Fact]
        public void NoStoredStatusWithoutNewEvaluationGivesNull()
        {
            // With nothing stored and no evaluation to start, the provider gives null rather than
            // a default status.
            Assert.Null(Get(false));
        }

        [Fact]
        public void EarlierDayOfUseCostsOneDayAndIsWrittenBack()
        {
            // 5 days left, last used 3 days ago: a use on a later day costs one day however many
            // days have passed, giving 4. That count is also written back, as re-parsing the
            // stored bytes shows.
            StoreEvaluation(5, Today - 3);

            RegistrationStatus status = Get(false);

            Assert.Equal(RegistrationState.EvaluatingEnterprise, status.State);
            Assert.Equal(4, status.UsageDaysLeft);
            Assert.Equal(4, new RegistrationStatus(Stored()).UsageDaysLeft);
        }

        [Fact]
        public void LastDayUsedOnAnEarlierDayExpires()
        {
            // 1 day left, last used yesterday: today's use spends the last day, so the evaluation
            // reads as expired.
            StoreEvaluation(1, Today - 1);

            Assert.Equal(RegistrationState.EvaluationExpired, Get(false).State);
        }

        [Fact]
        public void RegistrationExpiringBeforeReleaseIsNotRegistered()
        {
            // A registration whose expiry falls one day before the product's release date must
            // count as expired and not registered.
            var registered = new RegistrationStatus(LicenseInfo)
            {
                State = RegistrationState.RegisteredEnterprise,
                ExpirationDate = LicenseInfo.ReleaseDate.AddDays(-1),
            };
            Store(registered.GetRawData());

            RegistrationStatus status = Get(false);

            Assert.True(status.RegistrationExpired);
            Assert.False(status.IsRegistered);
        }

        [Fact]
        public void RegistrationDataPacksAndUnpacksKeyFields()
        {
            // Arguments: name, flags, Site type, edition 3, pack id 0x2ABCDEF, quantity 4000 and
            // an expiry 7305 days after BaseTime, which unpacks as ExpiryDays 7305.
            var data = new RegistrationData("name", RegistrationFlags.RequiresActivation | RegistrationFlags.IsTestLicense,
                LicenseType.Site, 3, 0x2ABCDEF, 4000, RegistrationData.BaseTime.AddDays(7305));
            byte[] raw = data.GetRawData();

            // The name is given with surrounding spaces here, yet "name" comes back, so those
            // spaces do not change the result.
            var unpacked = new RegistrationData(" name ", raw);
            Assert.Equal("name", unpacked.RegistrationName);
            Assert.Equal(3, unpacked.ProductEdition);
            Assert.Equal(4000, unpacked.Quantity);
            Assert.Equal(7305, unpacked.ExpiryDays);
            Assert.Equal(0x2ABCDEF, unpacked.LicensePackId);
            Assert.Equal(RegistrationFlags.RequiresActivation | RegistrationFlags.IsTestLicense, unpacked.Flags);
            Assert.Equal(LicenseType.Site, unpacked.LicenseType);

            // Data one byte longer than KeyDataLength is rejected.
            Assert.Throws<ArgumentException>(() => new RegistrationData("name", new byte[RegistrationData.KeyDataLength + 1]));
            // Only the low three bits of byte 8 change, now to 2. The constructor then rejects
            // data it accepted a moment before, so it checks those bits.
            raw[8] = (byte) ((raw[8] & ~7) | 2);
            Assert.Throws<ArgumentException>(() => new RegistrationData("name", raw));
        }
    }
}
