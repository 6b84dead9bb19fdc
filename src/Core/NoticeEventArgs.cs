/*
 * Carries one notice raised by the usage tracker: its kind, a user-facing message and an optional
 * detail line, which stays null when the two-argument constructor is used.
 */
using System;

namespace KidsPCGuard.Core
{
    /// <summary>计时器发出的提醒事件参数。</summary>
    internal sealed class NoticeEventArgs : EventArgs
    {
        public NoticeKind Kind;
        public string Message;
        public string Detail;

        public NoticeEventArgs(NoticeKind k, string msg)
        {
            Kind = k;
            Message = msg;
        }

        public NoticeEventArgs(NoticeKind k, string msg, string detail)
        {
            Kind = k;
            Message = msg;
            Detail = detail;
        }
    }
}
