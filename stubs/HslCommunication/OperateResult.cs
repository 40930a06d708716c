// HslCommunication replacement: the result types every read/write returns, and the library's authorization check.
using System.Diagnostics;

namespace HslCommunication
{
    public class OperateResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "Unknown error";
        public int ErrorCode { get; set; }

        public OperateResult() { }
        public OperateResult(string msg) { Message = msg; }
        public OperateResult(int err, string msg) { ErrorCode = err; Message = msg; }

        internal static OperateResult Ok() => new OperateResult { IsSuccess = true, Message = "Success" };

        public static OperateResult<T> CreateSuccessResult<T>(T value) => OperateResult<T>.Ok(value);
        public static OperateResult<T> CreateFailedResult<T>(OperateResult failed) => OperateResult<T>.From(failed);
    }

    public class OperateResult<T> : OperateResult
    {
        public T Content { get; set; }

        public OperateResult() { }
        public OperateResult(string msg) : base(msg) { }
        public OperateResult(int err, string msg) : base(err, msg) { }

        internal static OperateResult<T> Ok(T value) => new OperateResult<T> { IsSuccess = true, Message = "Success", Content = value };
        internal static OperateResult<T> From(OperateResult failed) => new OperateResult<T>(failed.ErrorCode, failed.Message);
    }

    // The maker's key scheme is not rebuilt and no key is made for it: every code is refused, and the library
    // then works for 8 hours after the program starts, as the callers' message says.
    public static class Authorization
    {
        private static readonly DateTime started = Process.GetCurrentProcess().StartTime;

        public static bool SetAuthorizationCode(string code) => false;

        internal static bool Expired => DateTime.Now - started > TimeSpan.FromHours(8);
        internal const string ExpiredMessage = "Authorization failed: the 8 hours of running without an authorization code are over.";
    }
}
