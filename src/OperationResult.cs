/*
 * Records one operation's outcome: success, whether to send mail, and a SyncNotice holding the
 * error code and message.
 */
namespace Brarovo.Integration.Monolit {
    internal class OperationResult {
        private readonly bool sendMail;
        private bool success;
        private readonly SyncNotice error = new SyncNotice();

        public OperationResult(bool success, bool sendMail) {
            this.success = success;
            this.sendMail = sendMail;
        }

        /// <summary>
        /// An error result always starts unsuccessful, with mail enabled.
        /// </summary>
        public OperationResult(SyncNoticeCodes code, string msg) : this(false, true) {
            this.error.Code = code;
            this.error.Message = msg;
        }

        public bool Success => this.success;

        public bool SendMail => this.sendMail;

        public SyncNotice Error => this.error;

        /// <summary>
        /// Marks the result as failed but leaves SendMail as it was constructed.
        /// </summary>
        public void SetError(SyncNoticeCodes code, string msg) {
            this.error.Code = code;
            this.error.Message = msg;
            this.success = false;
        }
    }
}
