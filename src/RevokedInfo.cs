using System;

namespace Weltano.Pki
{
    /// <summary>
    /// Indicates the revoked infomation about a revoked certificate.
    /// </summary>
    public class RevokedInfo
    {
        /// <summary>
        /// Specifies that the revoked reason was not specified.
        /// </summary>
        public const int RevokedReasonUnspecified = 0;

        /// <summary>
        /// Indicates that the revoked reason is key compromise.
        /// </summary>
        public const int RevokedReasonKeyCompromise = 1;

        /// <summary>
        /// Indicates that the revoked reason is CA's signing private key is compromiesd.
        /// </summary>
        public const int RevokedReasonCACompromise = 2;

        /// <summary>
        /// Indicates that the subject name changes.
        /// </summary>
        public const int RevokedReasonAffiliationChanged = 3;

        /// <summary>
        /// Indicates that the certficate is superseded by another certificate.
        /// </summary>
        public const int RevokedReasonSuperseded = 4;

        /// <summary>
        /// Indicates that the operation ceased.
        /// </summary>
        public const int RevokedReasonCessationOfOperation = 5;

        /// <summary>
        /// Indicates that the certificate is certificateHold.
        /// </summary>
        public const int RevokedReasonCertifateHold = 6;

        /// <summary>
        /// Indicates that the certificate was removed from CRL.
        /// </summary>
        public const int RevokedReasonRemoveFromCrl = 8;

        /// <summary>
        /// Indicates that AA privelege is withdrawn.
        /// </summary>
        public const int RevokedReasonPrivailegeWithdrawn = 9;

        /// <summary>
        /// Indicates that the AA compromised.
        /// </summary>
        public const int RevokedReasonAACompromise = 10;

        /// <summary>
        /// Get the revoked reason.
        /// </summary>
        public int RevokedReason
        {
            // Returned as the native code gives it, without checking it against the constants
            // above, so values such as 7 can appear.
            get { return this.reason; }
        }

        /// <summary>
        /// Get the revoked time.
        /// </summary>
        public DateTime RevokedTime
        {
            get { return this.time; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="handle">A native resource handle.</param>
        internal RevokedInfo(IntPtr handle)
        {
            // The handle is read only here and never stored, so it must be valid just for this
            // call. Both fields are fixed after construction.
            reason = Interop.WeltanoPKICertGetRevokedCertRevokedReason(handle);
            time = InteropHelper.WeltanoPKICertGetRevokedCertRevokedTime(handle);
            // The helper signals a failed read by returning DateTime.MinValue, so a record whose
            // real time equals MinValue is also rejected here.
            if (time == DateTime.MinValue)
            {
                // Throwing from the constructor means no instance is ever created with an unread
                // time, and the reason already read is discarded.
                throw new PkiException(0, "WeltanoPKICertGetRevokedCertRevokedTime Fail");
            }
        }

        /// <summary>
        /// revoked reason value.
        /// </summary>
        private int reason;

        /// <summary>
        /// revoked time value.
        /// </summary>
        private DateTime time;
    }
}
