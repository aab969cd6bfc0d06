// STAND-IN for Flexera's FlxDotNetClient licensing client, which no package registry serves.
// Only the members that FlexeraUtilities and FeatureExtensions use are here, written from those
// callers. Its trusted storage holds only licences signed by the licence server, which this
// stand-in cannot verify: the feature collection is always empty, Acquire refuses, responses are
// refused and the link to the licence server always refuses (no address is dialled).
// There is no key in it and no way to add a feature.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FlxDotNetClient
{
    public enum ErrorCode
    {
        Ok,
        ACTIVATION_EXPIRED,
        OPERATION_TIMED_OUT,
        DUPLICATE_DEVICE_LIMIT_REACHED,
        WRONG_AVAILABILITY,
        FEATURE_NOT_FOUND,
        RESPONSE_NOT_VERIFIED,
        SERVER_UNAVAILABLE
    }

    public enum MessageStatusCode
    {
        Success,
        ErrorPlatform,
        ErrorRequest
    }

    public enum LicenseSourceOption
    {
        TrustedStorage,
        All
    }

    public enum HostIdEnum
    {
        String,
        Ethernet
    }

    public class PublicLicensingException : Exception
    {
        public ErrorCode ErrorCode { get; }

        public PublicLicensingException(ErrorCode errorCode, string message)
            : base("FlxDotNetClient: " + message)
        {
            ErrorCode = errorCode;
        }
    }

    public class FeatureData
    {
        public string Name { get; }
        public string Version { get; }
        public int Count { get; }

        public FeatureData(string name, string version, int count)
        {
            Name = name;
            Version = version;
            Count = count;
        }
    }

    public interface IFeature
    {
        string Name { get; }
        string Version { get; }
        string Notice { get; }
        DateTime? StartDate { get; }
        DateTime? Expiration { get; }
        DateTime? Issued { get; }
        int Count { get; }
        int AvailableAcquisitionCount { get; }
        bool IsPerpetual { get; }
        IDictionary<HostIdEnum, List<string>> HostIds { get; }
        ErrorCode ValidStatusForAcquisition();
    }

    public interface IExtendedLicensingAttributes
    {
        string VendorString { get; }
    }

    public interface IFeatureCollection : IEnumerable<IFeature>
    {
        int Count { get; }
    }

    public interface ILicense
    {
        string Version { get; }
        bool ReturnLicense();
    }

    public interface ICapabilityRequestOptions
    {
        void AddRightsId(string rightsId, int copies);
        void AddDesiredFeature(FeatureData feature);
    }

    public interface ICapabilityRequestData
    {
        byte[] ToArray();
    }

    public interface IStatus
    {
        MessageStatusCode Code { get; }
        string Details { get; }
        string CodeDescription { get; }
    }

    public interface ICapabilityResponse
    {
        IList<IStatus> Status { get; }
        IFeatureCollection FeatureCollection { get; }
        bool ConfirmationRequestNeeded { get; }
    }

    public interface ILicenseManager
    {
        string DeviceName { get; set; }
        bool ClockWindbackDetected { get; }
        void AddTrustedStorageLicenseSource();
        bool EnableClockWindbackDetection(uint thresholdSeconds, uint graceSeconds);
        IFeatureCollection GetFeatureCollection();
        IFeatureCollection GetFeatureCollection(LicenseSourceOption source, bool includeInvalid);
        ILicense Acquire(string name);
        ILicense Acquire(string name, string version);
        ILicense Acquire(string name, string version, int count);
        ICapabilityRequestOptions CreateCapabilityRequestOptions();
        ICapabilityRequestData CreateCapabilityRequest(ICapabilityRequestOptions options);
        ICapabilityResponse ProcessCapabilityResponse(byte[] response);
        ICapabilityResponse GetResponseDetails(byte[] response);
    }

    public interface ILicensing
    {
        ILicenseManager LicenseManager { get; }
    }

    public interface IComm
    {
        void SendBinaryMessage(byte[] request, out byte[] response);
    }

    public static class LicensingFactory
    {
        public static ILicensing GetLicensing(byte[] identityData, string trustedStorageFolder, string hostId)
        {
            return new Licensing(new LicenseManager(trustedStorageFolder, hostId));
        }

        private class Licensing : ILicensing
        {
            public ILicenseManager LicenseManager { get; }

            public Licensing(ILicenseManager licenseManager)
            {
                LicenseManager = licenseManager;
            }
        }
    }

    public static class CommFactory
    {
        public static IComm Create(string serverUrl)
        {
            return new RefusingComm();
        }

        private class RefusingComm : IComm
        {
            public void SendBinaryMessage(byte[] request, out byte[] response)
            {
                response = null;
                throw new PublicLicensingException(ErrorCode.SERVER_UNAVAILABLE,
                    "The licence server refused the request.");
            }
        }
    }

    internal class FeatureCollection : IFeatureCollection
    {
        private readonly List<IFeature> m_Features = new List<IFeature>();

        public int Count => m_Features.Count;

        public IEnumerator<IFeature> GetEnumerator() => m_Features.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal class CapabilityRequestOptions : ICapabilityRequestOptions
    {
        public List<string> Lines { get; } = new List<string>();

        public void AddRightsId(string rightsId, int copies)
        {
            Lines.Add($"rights-id:{rightsId}:{copies}");
        }

        public void AddDesiredFeature(FeatureData feature)
        {
            Lines.Add($"feature:{feature.Name}:{feature.Version}:{feature.Count}");
        }
    }

    internal class CapabilityRequestData : ICapabilityRequestData
    {
        private readonly byte[] m_Bytes;

        public CapabilityRequestData(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text);
        }

        public byte[] ToArray() => (byte[])m_Bytes.Clone();
    }

    internal class LicenseManager : ILicenseManager
    {
        private const string s_ClockFileName = "clock_history.txt";
        private readonly string m_TrustedStorageFolder;
        private readonly string m_HostId;

        public string DeviceName { get; set; } = Environment.MachineName;

        public bool ClockWindbackDetected { get; private set; }

        public LicenseManager(string trustedStorageFolder, string hostId)
        {
            m_TrustedStorageFolder = trustedStorageFolder;
            m_HostId = hostId;
        }

        public void AddTrustedStorageLicenseSource()
        {
            Directory.CreateDirectory(m_TrustedStorageFolder);
        }

        public bool EnableClockWindbackDetection(uint thresholdSeconds, uint graceSeconds)
        {
            var clockFile = Path.Combine(m_TrustedStorageFolder, s_ClockFileName);
            var now = DateTime.UtcNow;
            var latestSeen = now;
            if (File.Exists(clockFile)
                && DateTime.TryParse(File.ReadAllText(clockFile).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lastSeen))
            {
                ClockWindbackDetected = (lastSeen - now).TotalSeconds > thresholdSeconds + graceSeconds;
                if (lastSeen > now)
                    latestSeen = lastSeen;
            }
            File.WriteAllText(clockFile, latestSeen.ToString("o", CultureInfo.InvariantCulture));
            return true;
        }

        public IFeatureCollection GetFeatureCollection() => new FeatureCollection();

        public IFeatureCollection GetFeatureCollection(LicenseSourceOption source, bool includeInvalid) => new FeatureCollection();

        public ILicense Acquire(string name) => Acquire(name, "", 1);

        public ILicense Acquire(string name, string version) => Acquire(name, version, 1);

        public ILicense Acquire(string name, string version, int count)
        {
            throw new PublicLicensingException(ErrorCode.FEATURE_NOT_FOUND,
                $"No verified licence for feature {name} in trusted storage.");
        }

        public ICapabilityRequestOptions CreateCapabilityRequestOptions() => new CapabilityRequestOptions();

        public ICapabilityRequestData CreateCapabilityRequest(ICapabilityRequestOptions options)
        {
            var text = new StringBuilder();
            foreach (var line in ((CapabilityRequestOptions)options).Lines)
                text.Append(line).Append('\n');
            text.Append("device:").Append(DeviceName).Append('\n');
            text.Append("host-id:").Append(m_HostId).Append('\n');
            return new CapabilityRequestData(text.ToString());
        }

        public ICapabilityResponse ProcessCapabilityResponse(byte[] response) => throw Unverified();

        public ICapabilityResponse GetResponseDetails(byte[] response) => throw Unverified();

        private static PublicLicensingException Unverified()
        {
            return new PublicLicensingException(ErrorCode.RESPONSE_NOT_VERIFIED,
                "The response is not signed by the licence server.");
        }
    }
}
