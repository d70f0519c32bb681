/*
 * Carries the SCSI status byte and the sense key, ASC and ASCQ of a failed command, and builds a
 * readable message from those codes unless the caller supplies one.
 */
namespace App.Net
{
    public class ScsiException : global::System.Exception
    {
        /// <summary>
        /// Each stays 0 when the constructor is not given it.
        /// </summary>
        public byte Status, SenseKey, AdditionalSenseCode, AdditionalSenseQualifier;

        /// <summary>
        /// Names the common SCSI status codes; any other value prints as two hex digits, so status
        /// 1 gives "0x01".
        /// </summary>
        public static string StatusName(byte status)
        {
            switch (status)
            {
                case 0:
                    return "GOOD";
                case 2:
                    return "CHECK CONDITION";
                case 8:
                    return "BUSY";
                case 24:
                    return "RESERVATION CONFLICT";
                case 40:
                    return "TASK SET FULL";
                case 48:
                    return "ACA ACTIVE";
                case 64:
                    return "TASK ABORTED";
                default:
                    return string.Format("0x{0:X2}", status);
            }
        }

        public static string SenseKeyName(byte senseKey)
        {
            switch (senseKey)
            {
                case 0:
                    return "NO SENSE";
                case 1:
                    return "RECOVERED ERROR";
                case 2:
                    return "NOT READY";
                case 3:
                    return "MEDIUM ERROR";
                case 4:
                    return "HARDWARE ERROR";
                case 5:
                    return "ILLEGAL REQUEST";
                case 6:
                    return "UNIT ATTENTION";
                case 7:
                    return "DATA PROTECT";
                case 8:
                    return "BLANK CHECK";
                default:
                    return string.Format("key 0x{0:X2}", senseKey);
            }
        }

        /// <summary>
        /// Only status 2, CHECK CONDITION, includes the sense key, ASC and ASCQ. Status 2 with key
        /// 5, ASC 0x24 and ASCQ 0 gives "Operation failed with CHECK CONDITION, ILLEGAL REQUEST,
        /// ASC 0x24, ASCQ 0x00"; status 24 gives "Operation failed with status RESERVATION
        /// CONFLICT".
        /// </summary>
        public static string FormatMessage(byte status, byte senseKey, byte asc, byte ascq)
        {
            if (status == 2)
                return string.Format("Operation failed with CHECK CONDITION, {0}, ASC 0x{1:X2}, ASCQ 0x{2:X2}", SenseKeyName(senseKey), asc, ascq);
            else
                return string.Format("Operation failed with status {0}", StatusName(status));
        }

        public ScsiException(byte status, byte senseKey = 0, byte asc = 0, byte ascq = 0) : base(FormatMessage(status, senseKey, asc, ascq))
        {
            Status = status;
            SenseKey = senseKey;
            AdditionalSenseCode = asc;
            AdditionalSenseQualifier = ascq;
        }

        /// <summary>
        /// Uses the caller's message as given while still recording the codes.
        /// </summary>
        public ScsiException(string message, byte status, byte senseKey = 0, byte asc = 0, byte ascq = 0) : base(message)
        {
            Status = status;
            SenseKey = senseKey;
            AdditionalSenseCode = asc;
            AdditionalSenseQualifier = ascq;
        }
    }
}
