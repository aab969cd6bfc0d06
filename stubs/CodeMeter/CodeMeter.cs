// STAND-IN for Wibu's CodeMeter runtime API, for a machine with no dongle attached. Only the
// members WibuLicensing uses are here. Every access is refused with "dongle not found" and the
// box holds no entries.
using System;

namespace CodeMeter
{
    /// <summary>
    /// CmAccess2 and CmGetBoxContents2 here always set the last error to CmErrorDongleNotFound and
    /// return a null entry or an empty box, which CmGetLastErrorCode2 and CmGetLastErrorText then
    /// report; the real CodeMeter runtime queries attached licence containers instead.
    /// </summary>
    public enum CmAccessOption : uint
    {
        CmAccessDefaultOption = 0
    }

    public enum CmGetBoxContentsOption : uint
    {
        CmGetBoxContentsDefaultOption = 0
    }

    public enum ErrorCodes2
    {
        CmErrorNoError = 0,
        CmErrorDongleNotFound = 200,
        CmErrorExpired = 201,
        CmErrorReleaseTooNew = 202
    }

    public class CmDate
    {
        public ushort Day { get; set; }
        public ushort Month { get; set; }
        public ushort Year { get; set; }
    }

    public class CmAccess2
    {
        public uint FirmCode { get; set; }
        public uint ProductCode { get; set; }
        public CmDate ReleaseDate { get; } = new CmDate();
    }

    /// <summary>Handle to an opened licence entry.</summary>
    public class HCMSysEntry
    {
    }

    public class CmBoxInfo
    {
    }

    public class CmTime
    {
        private readonly DateTime m_DateTime;

        public CmTime(DateTime dateTime)
        {
            m_DateTime = dateTime;
        }

        public DateTime GetDateTime() => m_DateTime;
    }

    public class CmBoxEntry2
    {
        public uint ProductCode { get; set; }
        public CmTime ExpirationTime { get; set; }
    }

    public class Api
    {
        private ErrorCodes2 m_LastError = ErrorCodes2.CmErrorNoError;

        public HCMSysEntry CmAccess2(CmAccessOption option, CmAccess2 access)
        {
            m_LastError = ErrorCodes2.CmErrorDongleNotFound;
            return null;
        }

        public CmBoxEntry2[] CmGetBoxContents2(HCMSysEntry entry, CmGetBoxContentsOption option, uint firmCode, CmBoxInfo boxInfo)
        {
            m_LastError = ErrorCodes2.CmErrorDongleNotFound;
            return new CmBoxEntry2[0];
        }

        public ErrorCodes2 CmGetLastErrorCode2() => m_LastError;

        public string CmGetLastErrorText()
        {
            return m_LastError == ErrorCodes2.CmErrorDongleNotFound ? "No CodeMeter dongle is attached." : "";
        }
    }
}
