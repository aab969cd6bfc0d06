/*
 * Runs each licensing path against empty or synthetic licence folders and checks how it refuses or
 * fails, along with the exact message it gives. A host ID file is the piece most tests set up:
 * either a handler allowed to create one writes it, or a helper writes a "v2:"-prefixed GUID in
 * advance. The other tests cover activation and deactivation request files, response uploads,
 * rules for activation codes and version numbers, maintenance end dates parsed from a feature
 * notice, the dongle-based handler and the licensing fingerprint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FlxDotNetClient;
using GarviTor.Licensing.Utilities;
using GarviTor.Revo.GardaNia;
using GarviTor.Revo.GardaNia.Licensing;
using GarviTor.Spatial;
using Xunit;

namespace GardaNia.Tests
{
    /// <summary>
    /// xUnit runs the tests of one named collection one at a time, so these tests never overlap the
    /// other test classes in "Machine".
    /// </summary>
    [Collection("Machine")]
    public class LicensingTests
    {
        /// <summary>The suite's licence info, allowed to create a host ID.</summary>
        private class HostIdCreatingInfo : GardaNiaInfo
        {
            /// <summary>
            /// FlexeraFeatureCheckRefuses needs this override: a handler built with it writes a
            /// host ID file into a folder that has none.
            /// </summary>
            public override bool CanCreateHostID => true;
        }

        /// <summary>
        /// Clears every point it is given. If the list still holds its point after a call, the
        /// clearing override never ran.
        /// </summary>
        private class PointRemover : LicensedProcessor
        {
            public PointRemover() : base(new GardaNiaInfo()) { }

            /// <summary>
            /// Returns true with an empty message, so the only way the call can fail is through the
            /// licence check in the base class.
            /// </summary>
            protected override bool DoProcessing(ref List<PointCloudPoint> cloudPoints, out string errorMessage)
            {
                errorMessage = "";
                cloudPoints.Clear();
                return true;
            }
        }

        /// <summary>
        /// A perpetual feature that never expires, with Notice and StartDate as the only inputs
        /// that can be set. The maintenance tests vary just those two.
        /// </summary>
        private class Feature : IFeature
        {
            public string Name => "gardania";
            public string Version => "1.0";
            public string Notice { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? Expiration => null;
            public DateTime? Issued => null;
            public int Count => 1;
            public int AvailableAcquisitionCount => 1;
            public bool IsPerpetual => true;
            public IDictionary<HostIdEnum, List<string>> HostIds => null;
            public ErrorCode ValidStatusForAcquisition() => ErrorCode.Ok;
        }

        /// <summary>
        /// The path uses a backslash separator, so the file lands in an FLXUUID subfolder on
        /// Windows.
        /// </summary>
        private static string HostIdFile(string licenceFolder) => Path.Combine(licenceFolder, @"FLXUUID\HostID.txt");

        /// <summary>
        /// The host ID value is well-formed, so checks against this folder pass the host ID stage
        /// and fail later because no licence exists.
        /// </summary>
        private static string FolderWithHostId()
        {
            var folder = TempFolder.Create();
            File.WriteAllText(HostIdFile(folder), "v2:" + Guid.NewGuid());
            return folder;
        }

        [Fact]
        public void FlexeraFeatureCheckRefuses()
        {
            // The folder is empty and plain GardaNiaInfo is used, so no host ID file exists and
            // the check stops before looking for any licence.
            var folder = TempFolder.Create();
            Assert.False(LicenceChecks.CheckLicensing(new GardaNiaInfo(), folder, "", out var errorMessage));
            Assert.Equal("Licensing Host ID not found - cannot validate licence.", errorMessage);

            // The handler may create a host ID, so it gets past the missing-file stage and fails
            // only for lack of a licence. It also leaves a new host ID file behind.
            var handler = new FlexeraFeatureLicenceHandler(new HostIdCreatingInfo());
            handler.SetFixedLicenceFolder(folder);
            Assert.False(handler.IsLicenceValid(out errorMessage));
            Assert.Equal("No valid licence found for the specified feature.", errorMessage);
            // The created ID is "v2:" plus a GUID. Substring(3) drops that three-character prefix
            // before the GUID is parsed.
            var hostId = File.ReadAllText(HostIdFile(folder));
            Assert.StartsWith("v2:", hostId);
            Assert.True(Guid.TryParse(hostId.Substring(3), out _));
            // SetFixedLicenceFolder is what LicensingFolder reports afterwards.
            Assert.Equal(folder, handler.LicensingFolder);

            // A well-formed GUID with an unknown version prefix is still rejected, this time with
            // a version error rather than a not-found error.
            File.WriteAllText(HostIdFile(folder), "v7:" + Guid.NewGuid());
            Assert.False(LicenceChecks.CheckLicensing(new GardaNiaInfo(), folder, "", out errorMessage));
            Assert.Equal("Unique licensing ID version is invalid.", errorMessage);
        }

        [Fact]
        public void LicensedProcessorLeavesThePointsAloneWhenRefused()
        {
            var folder = FolderWithHostId();
            var points = new List<PointCloudPoint> { new PointCloudPoint() };
            var processor = new PointRemover();
            // The folder has a valid host ID but no licence, so IsLicensed refuses.
            Assert.False(processor.IsLicensed(folder, "", out var errorMessage));
            // The folder-taking DoProcessing overload checks the licence first. Its refusal
            // message is passed through as the processing message.
            Assert.False(processor.DoProcessing(folder, "", ref points, out var processingMessage));
            Assert.Equal("No valid licence found for the specified feature.", processingMessage);
            // The one point is still there, so the clearing override was never called.
            Assert.Single(points);
        }

        [Fact]
        public void LicenceFolderIsStoredAndRestored()
        {
            // RestoredPaths over the user info folder is disposed at the end of the test.
            using var restored = new RestoredPaths(RestoredPaths.UserInfoFolder);
            var folder = TempFolder.Create();
            // One handler stores the folder and a fresh instance reads it back, so the value must
            // go through the stored setting and not through instance state.
            new FlexeraFeatureLicenceHandler(new GardaNiaInfo()).SetAndStoreLicenceFolder(folder);
            var handler = new FlexeraFeatureLicenceHandler(new GardaNiaInfo());
            handler.SetLicenceFolderFromFileIfExists();
            Assert.Equal(folder, handler.LicensingFolder);
        }

        [Fact]
        public void HubCheckRefuses()
        {
            var licensing = new GardaNiaLicensing();
            // The host ID is valid but there are no licences, so the refusal concerns maintenance
            // licences and no near-expiry warning is set.
            licensing.SetFixedLicenceFolder(FolderWithHostId());
            Assert.False(licensing.IsLicenceValid(out var errorMessage, out var nearlyExpiredMessage));
            Assert.Equal("No valid maintenance licences found.", errorMessage);
            Assert.Equal("", nearlyExpiredMessage);
        }

        [Fact]
        public void ActivationAndDeactivationFiles()
        {
            var folder = FolderWithHostId();
            var licensor = new FlexeraUtilities(new LicensingType(LicensingType.FNOServerTypes.Production, LicensingType.SecureAnchoringTypes.Reduced, false));
            licensor.SetFixedLicenceFolder(folder);
            var features = new[] { new LicensedFeature("gardania", "GardaNia", "1.0") };
            var request = Path.Combine(folder, "request.bin");
            // The trailing 2 is the requested count. It appears as the last field of the rights-id
            // line below.
            Assert.True(licensor.CreateActivationRequestFile("ACT-1", "rig", features, request, 2, out var errorMessage), errorMessage);
            var text = Encoding.UTF8.GetString(File.ReadAllBytes(request));
            Assert.Contains("rights-id:ACT-1:2", text);
            // Each feature line holds the name, version and a count of 1.
            Assert.Contains("feature:gardania:1.0:1", text);
            Assert.Contains("device:rig", text);
            // The host-id line holds the bare GUID, without the "v2:" prefix stored in the file.
            Assert.Contains("host-id:" + File.ReadAllText(HostIdFile(folder)).Substring(3), text);
            // Both deactivation files overwrite the same request path, and each records a count of
            // 0 on its rights-id line.
            Assert.True(licensor.CreateDeactivationRequestFile("ACT-1", "rig", features, request, out errorMessage), errorMessage);
            Assert.Contains("rights-id:ACT-1:0", Encoding.UTF8.GetString(File.ReadAllBytes(request)));
            Assert.True(licensor.CreateDeactivationConfirmationFile("ACT-2", "rig", features, request, out errorMessage), errorMessage);
            Assert.Contains("rights-id:ACT-2:0", Encoding.UTF8.GetString(File.ReadAllBytes(request)));

            var empty = Path.Combine(folder, "empty.bin");
            File.WriteAllBytes(empty, new byte[0]);
            var response = Path.Combine(folder, "response.bin");
            File.WriteAllBytes(response, new byte[] { 1, 2, 3 });
            // Each file fails at a different stage: it is missing, it is empty, or it holds three
            // bytes that are not a signed response. Activation and deactivation uploads must give
            // the same message for each case.
            foreach (var (file, expected) in new[] { (Path.Combine(folder, "missing.bin"), "File could not be found."),
                (empty, "Selected file is empty."), (response, "The response is not signed by the licence server.") })
            {
                Assert.False(licensor.UploadActivationResponseFile(file, features, out errorMessage, out _));
                Assert.Equal(expected, errorMessage);
                Assert.False(licensor.UploadDeactivationResponseFile(file, out _, out errorMessage));
                Assert.Equal(expected, errorMessage);
            }

            // Online activation and deactivation both fail with the same server-refusal message.
            // GetLicenceInfo returns its text directly and reports "No licences found." for this
            // folder.
            Assert.False(licensor.AttemptOnlineActivation("ACT-1", "rig", features, 1, out errorMessage));
            Assert.Equal("The licence server refused the request.", errorMessage);
            Assert.False(licensor.AttemptOnlineDeactivation("ACT-1", "rig", out errorMessage));
            Assert.Equal("The licence server refused the request.", errorMessage);
            Assert.Equal("No licences found.", licensor.GetLicenceInfo(out errorMessage));

            Assert.True(licensor.WriteCustomerPortalURLToFile(folder));
            // Trim allows for trailing whitespace or a newline after the URL in the written file.
            Assert.Equal(licensor.CustomerPortalURL, File.ReadAllText(Path.Combine(folder, "Licensing Site Address.txt")).Trim());
        }

        [Fact]
        public void ActivationCodeAndVersionNumberRules()
        {
            // Letters, digits and hyphens pass. A space, an empty string and a 256-character code
            // are all rejected.
            Assert.True(FlexeraUtilities.VerifyActivationCode("ab12-cd34-ef56"));
            Assert.False(FlexeraUtilities.VerifyActivationCode("ab12 cd34"));
            Assert.False(FlexeraUtilities.VerifyActivationCode(""));
            Assert.False(FlexeraUtilities.VerifyActivationCode(new string('a', 256)));
            // The version must have the X.Y form: "2024" fails the form check, while an empty
            // string gets its own "No Version Number provided" message.
            Assert.True(FlexeraUtilities.VerifyVersionNumber("2024.6", out _));
            Assert.False(FlexeraUtilities.VerifyVersionNumber("2024", out var errorMessage));
            Assert.Equal("Licence check failed. The Version Number is invalid (must be of form X.Y).", errorMessage);
            Assert.False(FlexeraUtilities.VerifyVersionNumber("", out errorMessage));
            Assert.Equal("Licence check failed. No Version Number provided.", errorMessage);
        }

        [Theory]
        [InlineData("\"maintenance_date\":\"2025-03-01\",\"maintenance_duration_type\":\"days\",\"maintenance_duration_units\":\"10\"", "2025-03-01")]
        [InlineData("\"maintenance_duration_type\":\"days\",\"maintenance_duration_units\":\"10\"", "2025-02-10")]
        [InlineData("\"maintenance_duration_type\":\"weeks\",\"maintenance_duration_units\":\"3\"", "2025-02-21")]
        [InlineData("\"maintenance_duration_type\":\"months\",\"maintenance_duration_units\":\"1\"", "2025-02-28")]
        [InlineData("\"maintenance_duration_type\":\"years\",\"maintenance_duration_units\":\"2\"", "2027-01-31")]
        [InlineData("\"maintenance_duration_type\":\"fortnights\",\"maintenance_duration_units\":\"2\"", null)]
        [InlineData("maintenance_date: not json", null)]
        public void MaintenanceEndFromTheNotice(string notice, string expectedEnd)
        {
            // The notice is a bare list of JSON members with no braces, and the start date is the
            // 31st. An explicit maintenance_date wins over any duration. Ten days and three weeks
            // (21 days) are added to the start date. One month clamps to the last day of the next
            // month, and two years keeps the day. An unknown unit such as fortnights, or text that
            // is not JSON, leaves the end type Infinite.
            var data = FlexeraUtilities.FnoNoticeData.FromFeature(new Feature { Notice = notice, StartDate = new DateTime(2025, 1, 31) });
            Assert.Equal(expectedEnd == null ? FlexeraUtilities.MaintenanceEndType.Infinite : FlexeraUtilities.MaintenanceEndType.Date,
                data.MaintenanceEndInfo.EndType);
            if (expectedEnd != null)
                Assert.Equal(expectedEnd, data.MaintenanceEndInfo.EndDateString);
        }

        [Fact]
        public void NoticeWithoutStartDateLeavesMaintenanceInfinite()
        {
            // Without a StartDate the duration has nothing to be added to, so the end stays
            // Infinite, while other members such as entitlement_id are still read.
            var data = FlexeraUtilities.FnoNoticeData.FromFeature(new Feature
            {
                Notice = "\"entitlement_id\":\"E-1\",\"maintenance_duration_type\":\"days\",\"maintenance_duration_units\":\"10\""
            });
            Assert.Equal("E-1", data.EntitlementId);
            Assert.Equal(FlexeraUtilities.MaintenanceEndType.Infinite, data.MaintenanceEndInfo.EndType);
        }

        [Fact]
        public void WibuCheckRefusesWithNoDongle()
        {
            var handler = new WibuFeatureLicenceHandler(new GardaNiaInfo());
            // With no dongle, both IsLicenceValid overloads give the same message, and the
            // two-message overload leaves the near-expiry text empty rather than null.
            Assert.False(handler.IsLicenceValid(out var errorMessage));
            Assert.Equal("No valid licence found.", errorMessage);
            Assert.False(handler.IsLicenceValid(out errorMessage, out var nearlyExpiredMessage));
            Assert.Equal("No valid licence found.", errorMessage);
            Assert.Equal("", nearlyExpiredMessage);
        }

        [Fact]
        public void LicensingFingerprint()
        {
            // The fingerprint is a fixed value that needs no folder or licence.
            Assert.Equal("1XP", GeneralLicensing.GetLicensingFingerprint());
        }
    }
}
